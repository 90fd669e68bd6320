/*
 * Draws a quest tile state entity as a frame-by-frame animation built from its tile's alternate
 * models, with optional sound, particles and a map icon. RenderUpdate calls Setup on every update.
 * Setup rebuilds the cached frames, timing, particle source and tile centre whenever the tile
 * configuration, variant or subvoxel offset changes, and Configured gates drawing until that
 * succeeds. Render advances the frame index from the elapsed timesteps, draws the current frame
 * and, in normal mode, plays sound and particles when the player is near. The effect renderer,
 * frame list and sound emitter are owned here and released in Dispose.
 */
using System;
using Plukit.Base;
using Dornenor.Client;
using Dornenor.Collections;
using Dornenor.Core;
using Dornenor.Draw;
using Dornenor.Effects;
using Dornenor.Logic;
using Dornenor.Particles;
using Dornenor.Rendering;
using Dornenor.Sound;
using Dornenor.Tiles;
using Dornenor.Tiles.TileComponents;

namespace Dornenor.TileStates {
    internal class QuestAnimatedTileStateEntityPainter : EntityPainter {
        /// <summary>
        /// Both the effect renderer and the frame list come from Allocator pools, and Dispose hands
        /// them back.
        /// </summary>
        protected EffectRenderer EffectRenderer = Allocator.EffectRenderer.Allocate();
        protected bool Configured;
        protected Lyst<Pair<Drawable, Matrix4F>> Frames = Allocator.DrawableMatrixLyst.Allocate();

        private SoundEmitter _soundEmitter;
        private int _frameNumber;
        private int _frameCount;
        /// <summary>
        /// The timestep the current frame is counted from. It advances in whole frame lengths
        /// rather than jumping to now, so leftover time carries into the next frame.
        /// </summary>
        private Timestep _lastStep;
        /// <summary>
        /// The frame length in timesteps, used when the component has no per-frame times.
        /// </summary>
        private long _frameTime;
        private uint _variant;
        private String _particles;
        private String _sounds;

        private ParticleSource _particleSource;

        private TileConfiguration _configuration;
        private Vector3F _tileSubvoxelOffset;
        private Vector3D _tileCentre;
        /// <summary>
        /// Once set, Setup gives up for the rest of this painter's life, so a misconfigured tile is
        /// not retried on every update.
        /// </summary>
        private bool _badSetup;

        private FrameAnimatedTileComponent _component;

        protected override void Dispose(bool disposing) {
            if (disposing) {
                if (EffectRenderer != null) {
                    EffectRenderer.Dispose();
                    Allocator.EffectRenderer.Release(ref EffectRenderer);
                }

                if (Frames != null) {
                    Frames.Clear();
                    Allocator.DrawableMatrixLyst.Release(ref Frames);
                }
                // A still-playing emitter is stopped before it is disposed.
                if (_soundEmitter != null) {
                    if (_soundEmitter.IsEmitting)
                        _soundEmitter.StopAll();
                    _soundEmitter.Dispose();
                    _soundEmitter = null;
                }
            }
        }

        public override void RenderUpdate(Timestep timestep, Entity entity, AvatarController avatarController, EntityUniverseFacade facade, int updateSteps) {
            EffectRenderer.RenderUpdate(timestep, entity.Effects, entity, this, facade, entity.Physics.Position);
            Setup(entity);
        }

        public override void ClientUpdate(Timestep timestep, Entity entity, AvatarController avatarController, EntityUniverseFacade facade) {
        }

        public override void ClientPostUpdate(Timestep timestep, Entity entity, AvatarController avatarController, EntityUniverseFacade facade) {
        }

        public override void BeforeRender(DeviceContext graphics, Vector3D renderOrigin, Entity entity, AvatarController avatarController, Timestep renderTimestep) {
        }

        public override void Render(DeviceContext graphics, ref Matrix4F matrix, Vector3D renderOrigin, Entity entity, AvatarController avatarController, Timestep renderTimestep, RenderMode renderMode) {
            EffectRenderer.Render(entity, this, renderTimestep, graphics, ref matrix, renderOrigin, renderMode);
            // Effects render even before configuration; the frames, sound and particles need the
            // state cached by Setup.
            if (!Configured) return;
            var logic = entity.Logic as QuestAnimatedTileStateEntityLogic;

            if (logic == null || logic.IsLingering())
                return;

            var location = logic.Location;

            if (renderMode == RenderMode.Normal) {
                if (!string.IsNullOrEmpty(_sounds)) {
                    _soundEmitter?.Render(_tileCentre, renderOrigin, renderMode);

                    // A sound starts only when none is playing and the player is within
                    // FrameAnimatedSoundDistanceSquared of the tile centre. The emitter is created
                    // lazily and positioned before its first emit.
                    if (_soundEmitter == null || !_soundEmitter.IsEmitting) {
                        if (PlayerInRange(location.ToTileCenterVector3D(), avatarController, renderTimestep, Constants.FrameAnimatedSoundDistanceSquared)) {
                            if (_soundEmitter == null) {
                                _soundEmitter = new SoundEmitter(SoundEmitterVolumeGroup.Sounds);
                                _soundEmitter.Render(_tileCentre, renderOrigin, renderMode);
                            }
                            _soundEmitter.EmitExclusive(_sounds);
                        }
                    }

                }

                if (!_particles.IsNullOrEmpty() && PlayerInRange(location.ToTileCenterVector3D(), avatarController, renderTimestep, Constants.FrameAnimatedParticleDistanceSquared)) {
                    _particleSource.Offset = entity.Physics.Position;
                    // Particles follow the tile's rotation for its variant, applied on top of the
                    // render matrix.
                    var rotation = Matrix4F.CreateRotationY(logic.GetTileConfig().GetRotationInRadians(logic.GetVariant()));
                    _particleSource.Matrix = matrix.Multiply(ref rotation);
                    _particleSource.Render(renderTimestep, renderMode);
                }
            }

            // In map mode, tiles the player can't see within BaseRendererRadius are skipped.
            if (renderMode == RenderMode.Map && !PlayerCanSee(logic.GetBottomCenter(), avatarController, renderTimestep, Constants.BaseRendererRadius))
                return;

            // Models are placed at the entity's bottom centre relative to the render origin,
            // shifted down half a unit.
            var centre = (logic.GetBottomCenter() - renderOrigin).ToVector3F() + new Vector3F(0f, -0.5f, 0f);

            long diffTimestep = renderTimestep - _lastStep;

            int frameChange = 0;
            long frameTime = 0;
            // The number of frames to advance is the elapsed time divided by the frame length. For
            // example, with _frameTime 100 and 250 timesteps elapsed, frameChange is 2 and
            // _lastStep moves on by 200, leaving 50 toward the next frame. With per-frame times,
            // the current frame's length is used for the whole jump.
            if (_component.FrameTimes == null) {
                frameChange = (int)(diffTimestep / _frameTime);
                frameTime = _frameTime;
            } else {
                frameChange = (int)(diffTimestep / _component.FrameTimes[_frameNumber]);
                frameTime = _component.FrameTimes[_frameNumber];
            }

            // A jump of more than 100 frames either way resets the clock to the current timestep
            // and advances exactly one frame.
            if (frameChange < -100 || frameChange > 100) {
                _lastStep = renderTimestep;
                frameChange = 1;
            }

            if (frameChange != 0) {
                // A locked frame keeps its index while _lastStep still advances, so elapsed time
                // does not pile up. Wrap keeps the index within the frame count.
                if (!_component.LockedFrame)
                    _frameNumber = (_frameNumber + frameChange).Wrap(0, _frameCount);

                _lastStep += frameChange * frameTime;
            }

            var frame = Frames[_frameNumber];

            // Each cached frame matrix is moved to the tile position and then combined with the
            // render matrix.
            Matrix4F mat = frame.B.Translate(centre);
            Matrix4F mm = mat.Multiply(ref matrix);

            frame.A.Render(graphics, ref mm);

            // The map icon is drawn when heads render in map mode and the tile config opts in. It
            // uses full ambient light and a negative Z bias, is scaled by MapQuestTileRenderScale
            // and is rotated with the tile. The saved ambient colour and a zero bias are restored
            // afterwards, so later draws are unaffected.
            var questTile = entity.Logic as QuestTileStateEntityLogic;
            if (ClientContext.PlayerFacade.RenderHeadsInMapMode && questTile.GetTileConfig().QuestTSEAppearsOnMap)
            {
                var ambientColor = graphics.GetShaderValueVector3F("xAmbientColor");
                graphics.SetShaderValue("xAmbientColor", Vector3F.One);
                graphics.SetShaderValue("xZBias", -10f);

                Drawable icon = questTile.GetTileConfig().Icon;
                float size = Constants.MapQuestTileRenderScale;

                mat = Matrix4F.Identity.Rotate(questTile.GetRotationInRadians(), Vector3F.UnitY);
                mat = mat.Scale(size);
                mat = mat.Translate(centre);
                Matrix4F mm3 = mat.Multiply(ref matrix);

                icon.Render(graphics, ref mm3);
                graphics.SetShaderValue("xZBias", 0f);
                graphics.SetShaderValue("xAmbientColor", ambientColor);
            }
        }

        private static bool IsFrameAnimatedTseLogic(Entity entity) {
            return entity.FrameAnimatedTileStateEntityLogic != null;
        }

        /// <summary>
        /// Returns true when the cached frames match the entity's current configuration, variant
        /// and subvoxel offset. Any mismatch clears Configured and rebuilds everything below.
        /// </summary>
        private bool Setup(Entity entity) {
            if (_badSetup) return false;

            var logic = entity.Logic as IFrameAnimatedLogic;
            if (logic == null)
                return false;

            var configuration = logic.GetTileConfig();
            if (configuration != _configuration)
                Configured = false;

            var variant = logic.GetVariant();
            if (variant != _variant)
                Configured = false;

            var tileOffset = logic.GetTileSubvoxelOffset();
            if (tileOffset != _tileSubvoxelOffset)
                Configured = false;

            if (Configured) return true;

            _tileCentre = configuration.TileCenter(logic.GetLocation(), logic.GetVariant());
            _configuration = configuration;
            _variant = variant;
            _tileSubvoxelOffset = tileOffset;

            // Only custom-rendered tiles can be animated this way. Otherwise setup is abandoned,
            // and it throws only when a debugger is attached.
            if (!configuration.UseCustomRendering) {
                _badSetup = true;
                if (System.Diagnostics.Debugger.IsAttached)
                    throw new Exception("FrameAnimatedRenderer for a non UseCustomRendering tile? " + configuration.Code);
                return false;
            }

            // Each alternate model is one frame, so at least two are required.
            if (configuration.AltsCount < 2) {
                _badSetup = true;
                throw new Exception("Frame animated model " + configuration.Code + " needs at least 2 frames");
            }

            _frameCount = configuration.AltsCount;
            // The starting frame is random, so copies of one tile are not all in step.
            _frameNumber = GameContext.RandomSource.Next(_frameCount);

            _component = configuration.Components.Get<FrameAnimatedTileComponent>();
            // With per-frame times, the first entry scaled by TimestepsPerSecond becomes
            // _frameTime.
            if (_component.FrameTimes != null) {
                _frameTime = _component.FrameTimes[0] * Constants.TimestepsPerSecond;
            } else {
                _frameTime = (long)(_component.FrameTime * Constants.TimestepsPerSecond);
            }
            _particles = _component.Particles;
            _sounds = _component.Sounds;

            if (!_particles.IsNullOrEmpty())
                _particleSource = new ParticleSource(GameContext.ParticleDatabase.GetParticle(_particles).ParticleData) {
                    EmitDuration = 0f
                };

            // One frame is cached per alt: the variant is rewritten to each alt index, and the
            // tile's drawable and matrix are fetched. The translation row of each matrix is scaled
            // down by 16 before caching.
            Frames.Clear();
            for (uint i = 0u; i < _frameCount; i++) {
                var mat = Matrix4F.Identity;
                try {
                    ColorCorrection _;
                    var drawable = configuration.GetDrawable(
                        0, configuration.UpdateVariantWithNewAlt(variant, i),
                        logic.GetLocation(), tileOffset, ref mat, out _);

                    mat.M41 /= 16.0f;
                    mat.M42 /= 16.0f;
                    mat.M43 /= 16.0f;

                    Frames.Add(new Pair<Drawable, Matrix4F>(drawable, mat));
                } catch (Exception e) {
                    _badSetup = true;
                    throw new Exception("Failed to update animated tile alt " + i + ": " + configuration.Code, e);
                }
            }

            // The animation clock starts from the entity's current step.
            _lastStep = entity.Step;
            Configured = true;
            return true;
        }

        public override void StartEmote(Entity entity, Timestep renderTimestep, EmoteConfiguration emote) {
        }
    }
}
