/*
 * Draws an animated expression sprite above an entity's head for a limited time. The constructor
 * looks up the expression named in the data. If the code is missing, unknown or has no frames, the
 * effect starts completed and never draws. Otherwise the constructor computes the frame duration
 * and an absolute end step in timestep units, and a head offset from the entity's character
 * design. Render first scales the sprite in with a smoothstep until it reaches full size, and only
 * then advances frames. A non-looping expression ends after its last frame, and every expression
 * ends at its display time or when Stop is called.
 */
using System;
using Plukit.Base;
using Dornenor.Core;
using Dornenor.Draw;
using Dornenor.Logic;
using Dornenor.Rendering;

namespace Dornenor.Effects
{
    public sealed class ExpressionEffectBuilder : IEffectBuilder
    {
        public void Dispose()
        {
        }

        public void Load()
        {
        }

        public string Kind()
        {
            return KindCode();
        }

        public IEffect Instance(Timestep step, Entity entity, EntityPainter painter, EntityUniverseFacade facade, Blob data, EffectDefinition definition, EffectMode mode)
        {
            return new ExpressionEffect(step, entity, painter, facade, data);
        }

        public static string KindCode()
        {
            return "dornenor.effect.ExpressionEffect";
        }

        private sealed class ExpressionEffect : IEffect
        {
            /// <summary>
            /// Frame duration in timestep units, computed as FrameTime seconds times 1,000,000. For
            /// example, 0.25 s gives 250000.
            /// </summary>
            private readonly long _expressionFrameTime;
            private readonly Expressions.ExpressionDefinition _expression;
            private int _frameNumber;
            private Timestep _lastFrameStep;
            private readonly Vector3F _positionOffset = new Vector3F(0.0f, 0.2f, 0.0f);
            private readonly Vector3F _headOffset;
            /// <summary>
            /// Absolute step at which the expression ends: the creation step plus displayTime
            /// seconds (default DefaultExpressionDisplaySeconds) times 1,000,000.
            /// </summary>
            private readonly long _displayTime;
            /// <summary>
            /// Grows from 0 toward MaxScaleLimit; frames advance only once it reaches the limit.
            /// </summary>
            private float _scaleIn;
            private const float ScaleInRate = 0.09f;
            /// <summary>
            /// Stays at its default until the first drawn pass, which latches it as the starting
            /// point for growth.
            /// </summary>
            private Timestep _prevScaleInTimestep;
            private bool _completed;

            private const float MaxScaleLimit = 1.0f;

            public ExpressionEffect(Timestep step, Entity entity, EntityPainter painter, EntityUniverseFacade facade, Blob data)
            {
                string expressionCode = data.GetString("expressionCode", "");

                if (string.IsNullOrEmpty(expressionCode) || !GameContext.ExpressionDatabase.TryGetExpression(expressionCode, out _expression) || _expression.Frames.Length == 0)
                {
                    _completed = true;
                }
                else
                {
                    // Looping expressions start on a random frame; non-looping ones start at frame
                    // 0.
                    _frameNumber = _expression.Loop ? GameContext.RandomSource.Next(_expression.Frames.Length) : 0;
                    _expressionFrameTime = (long)(1000000.0f * _expression.FrameTime);
                    _displayTime = (long)(1000000.0 * data.GetDouble("displayTime", Constants.DefaultExpressionDisplaySeconds)) + step.Step;
                    Player.CharacterDesign designDesign = null;
                    IEntityAnimationFacade clientEntity = entity.Logic as IEntityAnimationFacade;
                    if (clientEntity != null)
                    {
                        designDesign = clientEntity.CharacterDesign();
                    }
                    // The local player's own design overrides the one from the entity logic, but
                    // only when it is initialized.
                    if (ClientContext.PlayerFacade.IsLocalPlayer(entity) && !ClientContext.PlayerFacade.GetCharacterDesign().IsUninitialized())
                    {
                        designDesign = ClientContext.PlayerFacade.GetCharacterDesign();
                    }
                    // Without any design, the offset is just _positionOffset, which is 0.2 up from
                    // the entity origin.
                    _headOffset = (designDesign == null ? Vector3F.Zero : designDesign.ResolveBodyType().TopHeadOffset) + _positionOffset;

                    _lastFrameStep = step;
                    _scaleIn = 0.0f;
                }
            }

            public void Dispose()
            {
            }

            public bool Completed()
            {
                return _completed;
            }

            public void Pause()
            {
            }

            public void Resume()
            {
            }

            public void Stop()
            {
                _completed = true;
            }

            public void Render(Entity entity, EntityPainter painter, Timestep renderTimestep, DeviceContext graphics, ref Matrix4F matrix, Vector3D renderOrigin, Vector3D position, RenderMode renderMode)
            {
                if (_completed || renderMode != RenderMode.Normal) return;

                // The end check comes before drawing, so the pass that reaches _displayTime draws
                // nothing.
                if (!(renderTimestep.Step < _displayTime))
                {
                    _completed = true;
                }
                else
                {
                    if (_scaleIn >= MaxScaleLimit)
                    {
                        // Elapsed frames come from integer division. For example, with a frame
                        // time of 250000 and 600000 steps elapsed, advanceBy is 2 and
                        // _lastFrameStep moves forward 500000, carrying the 100000 remainder to
                        // the next pass.
                        long stepDiff = renderTimestep - _lastFrameStep;
                        int advanceBy = (int)(stepDiff / _expressionFrameTime);

                        // A gap of more than 100 frames in either direction resets the frame clock
                        // to now and advances exactly one frame.
                        if (advanceBy < -100 || advanceBy > 100)
                        {
                            advanceBy = 1;
                            _lastFrameStep = renderTimestep;
                        }

                        if (advanceBy != 0)
                        {
                            // A non-looping expression completes when it would step past its last
                            // frame, instead of wrapping.
                            if (!_expression.Loop && _frameNumber >= _expression.Frames.Length - 1)
                            {
                                _completed = true;
                                return;
                            }
                            // Wrap keeps the index in the range 0 to Frames.Length minus 1 for
                            // looping expressions.
                            _frameNumber = (_frameNumber + advanceBy).Wrap(0, _expression.Frames.Length);
                            _lastFrameStep += advanceBy * _expressionFrameTime;
                        }
                    }

                    CharacterPainter characterPainter = (CharacterPainter)painter;
                    Core.Heading heading;
                    float lean;
                    // With no character painter, the sprite uses the entity's heading and no lean.
                    if (characterPainter == null)
                    {
                        heading = entity.Logic.Heading();
                        lean = 0.0f;
                    }
                    else
                    {
                        if (!characterPainter.TryGetLeanAndHeading(out heading, out lean))
                        {
                            heading = entity.Logic.Heading();
                        }
                    }
                    Drawable drawable = _expression.Frames[_frameNumber];
                    // Transform order: scale, turn 180 degrees around Y, lean around Z, lift to
                    // the head offset, then rotate by the heading so the offset swings with the
                    // entity. Last, translate to the entity position relative to the render origin
                    // and apply the incoming matrix.
                    Matrix4F expressionMatrix = Matrix4F.CreateScale(Math.Min(Microsoft.Xna.Framework.MathHelper.SmoothStep(0.0f, 1.0f, _scaleIn), MaxScaleLimit));
                    expressionMatrix = Matrix4F.Multiply(expressionMatrix, Matrix4F.CreateRotationY(Microsoft.Xna.Framework.MathHelper.Pi));
                    expressionMatrix = Matrix4F.Multiply(expressionMatrix, Matrix4F.CreateRotationZ(lean));
                    expressionMatrix = Matrix4F.Multiply(expressionMatrix, Matrix4F.CreateTranslation(_headOffset));
                    expressionMatrix = Matrix4F.Multiply(expressionMatrix, Matrix4F.CreateRotationY(heading.X));
                    Matrix4F worldMatrix = expressionMatrix.Translate((position - renderOrigin).ToVector3F()).Multiply(ref matrix);
                    drawable.Render(graphics, ref worldMatrix);

                    // Once full size is reached, the scale-in bookkeeping below is skipped.
                    if (_scaleIn >= MaxScaleLimit)
                    {
                        return;
                    }

                    // The first drawn pass only records the time, so growth begins on the next
                    // pass.
                    if (_prevScaleInTimestep.IsNull())
                    {
                        _prevScaleInTimestep = renderTimestep;
                    }
                    else
                    {
                        // Growth is ScaleInRate per TimestepInterval of elapsed time, so reaching
                        // 1.0 takes about 1 / 0.09 ≈ 11.1 intervals regardless of frame rate.
                        float growth = (float)(renderTimestep - _prevScaleInTimestep) / Constants.TimestepInterval * ScaleInRate;
                        _scaleIn += growth;
                        _prevScaleInTimestep = renderTimestep;
                    }
                }
            }
        }
    }
}
