/*
 * Draws an animated voxel character and keeps its per-entity animation, sound and speech state.
 * RenderUpdate runs each tick: it reads position history through the subclass, probes the tiles at
 * the feet for footstep sound groups and swimming, pushes new speech into the name tag, eases the
 * emote weight and feeds motion into CharacterAnimation. BeforeRender calls Setup, which lazily
 * creates the animation and name tag and rebuilds voxel layers and bone queries when the design or
 * reload revision changes. It then blends idle, walk/run and emote cycles into
 * CharacterAnimationQuery and plays footsteps. Render and DrawOverlay draw each layer on its bone,
 * then the held item, and do nothing until Setup has built the layers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework.Graphics;
using Plukit.Base;
using Dornenor.Client;
using Dornenor.Core;
using Dornenor.Draw;
using Dornenor.Effects;
using Dornenor.Items;
using Dornenor.Logic;
using Dornenor.Characters;
using Dornenor.Farming;
using Dornenor.Player;
using Dornenor.Sound;
using Dornenor.Tiles;
using Dornenor.Tiles.TileComponents;
using Dornenor.Gfx;
using Dornenor.Behavior.Entities;

namespace Dornenor.Rendering {
    /// <summary>
    /// Subclasses supply position history, design, outfit, display name and animation parameters.
    /// This base owns pooled and disposable resources (effect renderer, sound emitter, name tag,
    /// bone queries, drawables), which are released in Dispose.
    /// </summary>
    public abstract class CharacterPainter : EntityPainter {
        /// <summary>
        /// Copied from the design on every RenderUpdate and on each model rebuild, then combined
        /// with the emotes' IgnoreHandedness flags to decide whether bones are mirrored.
        /// </summary>
        private bool _leftHanded;

        /// <summary>
        /// Created lazily in Setup from GetAnimationParameters and set back to null when the game
        /// reload revision changes, so it is rebuilt on the next Setup.
        /// </summary>
        protected CharacterAnimation Animation;
        /// <summary>
        /// Slots filled by StartEmote according to the emote's Blended flag; TriggerEmote may
        /// advance either slot to NextInSequence or leave it null when a non-looped chain ends.
        /// </summary>
        protected EmoteConfiguration ActiveEmote;
        protected EmoteConfiguration BlendedEmote;

        /// <summary>
        /// Bone definition for the current body type, assigned only when Setup rebuilds the model.
        /// </summary>
        private BoneDefinition _characterAnimation;
        /// <summary>
        /// Holds the animated pose for the current frame; BeforeRender and DrawOverlay blend cycles
        /// into it and call Update before bone matrices are read.
        /// </summary>
        protected BoneQuery CharacterAnimationQuery;
        /// <summary>
        /// Evaluated once per rebuild at the body type's T-pose; its inverted bone matrices move
        /// each layer's model into bone space, and HasBone on it decides which layers and item
        /// bones are valid.
        /// </summary>
        protected BoneQuery CharacterAnimationTPose;

        /// <summary>
        /// Weight of additive emote animations, eased toward 1 while an emote slot is set and
        /// toward 0 otherwise, so emotes fade in and out instead of snapping.
        /// </summary>
        private float _emoteFactor;
        /// <summary>
        /// Null means the emote has not started yet; TriggerEmote then takes the current render
        /// timestep as its start.
        /// </summary>
        private Timestep _activeEmoteStartTimeStep;
        private Timestep _blendedEmoteStartTimeStep;

        protected NameTag _nameTag;
        /// <summary>
        /// Last GameContext.ReloadRevision seen by Setup; a mismatch forces a full model and
        /// animation rebuild.
        /// </summary>
        private int _reloadRevision;

        /// <summary>
        /// Keyed by bone name, one drawable per voxel layer. It stays null until the first
        /// successful rebuild, and every render path returns early while it is null.
        /// </summary>
        private Dictionary<string, Drawable> _characterVoxelModelLayers;

        /// <summary>
        /// Maps each layer key to its mirror counterpart ("Right" and "Left" swapped) so
        /// left-handed characters can drive a layer with the opposite side's animated bone.
        /// </summary>
        private Dictionary<string, string> _rightHandedtoLeftHandedKeys;
        private static Matrix4F RotateYMinusHalfPi = Matrix4F.CreateRotationY(-MathF.HalfPi);
        private static Matrix4F RotatedUnitYLeft90 = Matrix4F.Identity.RotateUnitYLeft90();

        /// <summary>
        /// Taken from a pool at construction and returned to it in Dispose.
        /// </summary>
        private EffectRenderer _effectRenderer = Allocator.EffectRenderer.Allocate();
        private SoundEmitter _soundEmitter = new SoundEmitter(SoundEmitterVolumeGroup.Sounds);
        /// <summary>
        /// Latches after a footstep sound so only one sound plays per walk-phase window; it is
        /// cleared when the phase leaves the windows.
        /// </summary>
        private bool _playedFootstep;

        protected CharacterBodyType BodyType;

        /// <summary>
        /// Step sound group of the tile under the feet, kept from the last probe that found a solid
        /// tile.
        /// </summary>
        private string _approxStandingTileTypeCode;
        /// <summary>
        /// Sound group of whatever occupies the feet cell, such as a plant's growth stage; null
        /// when that cell is empty.
        /// </summary>
        private string _approxStandingPlantTileTypeCode;

        /// <summary>
        /// Highest SayTimestep already shown, so each speech event reaches the name tag once.
        /// </summary>
        private Timestep _prevSayTimestep;

        private bool _characterModelDirty;
        /// <summary>
        /// Written by ReadHistoricalData in both RenderUpdate and BeforeRender; Render draws at the
        /// value BeforeRender left.
        /// </summary>
        private Vector3D _renderPosition = new Vector3D();
        /// <summary>
        /// Set while the Head layer is drawn in map mode. Layers handled before Head in the same
        /// frame use the value left from the previous frame, which is zero at first.
        /// </summary>
        private Vector3F _headHeight = new Vector3F();

        private CharacterDesignBinding _characterDesignBinding;

        /// <summary>
        /// Name and phase of the emote currently playing. After BeforeRender they fall back to the
        /// idle animation when no emote played, and they are passed to the item renderer so a held
        /// item can follow the pose.
        /// </summary>
        protected string ActiveEmoteAnimation;
        protected string BlendedEmoteAnimation;
        protected float ActiveEmoteCycle;
        protected float BlendedEmoteCycle;

        /// <summary>
        /// Camera flag from the last BeforeRender; Render draws nothing while it is set.
        /// </summary>
        private bool _camera;
        protected bool Swimming;
        private bool _paused;
        /// <summary>
        /// Last step spent on a swimmable tile. While floating or airborne, Swimming stays true
        /// until TimeBeforeExitingSwimmingWhenFloating has passed since this step.
        /// </summary>
        private Timestep _lastSwimmingStep;

        private bool _disposed;

        protected CharacterPainter() {
            _characterDesignBinding = new CharacterDesignBinding();
        }

        /// <summary>
        /// Per-tick update. It only works once Setup has built the layers, and it must run before
        /// BeforeRender for Swimming, the footstep sound groups and the Animation state to be
        /// current.
        /// </summary>
        public override void RenderUpdate(Timestep timestep, Logic.Entity entity, AvatarController avatarController, EntityUniverseFacade facade, int updateSteps) {
            if (_disposed) {
                throw new ObjectDisposedException(GetType().FullName);
            }

            if (_characterVoxelModelLayers == null) {
                return;
            }

            _paused = facade.IsGamePaused();
            // Reset each tick; only the tile probe or the floating grace period below can set it
            // again.
            Swimming = false;

            Vector3D velocity;
            Heading heading;
            Vector3I? standing;
            bool camera;

            // Also overwrites _renderPosition with the position for this tick.
            ReadHistoricalData(entity, avatarController, timestep, out _renderPosition, out velocity, out heading, out standing, out camera);

            if (standing != null) {
                Tile belowTile;
                var standingPos = standing.Value;
                facade.ReadTile(standingPos, TileAccessFlags.None, ChunkFetchKind.PlayerAction, EntityId.NullEntityId, out belowTile);
                // A missing configuration or sky below counts as not standing on anything, so the
                // floating grace period applies instead.
                if(belowTile.Configuration != null && belowTile.Configuration.Code != Constants.SkyCode) {
                    // A compound collision placeholder is resolved to its core tile so the sound
                    // group and swimmability come from the real tile.
                    if (belowTile.Configuration.Code == Constants.CompoundCollisionCode) {
                        Vector3I foundTile;
                        facade.FindReadCompoundTileCore(standingPos, TileAccessFlags.None, ChunkFetchKind.PlayerAction, EntityId.NullEntityId, out foundTile, out belowTile);
                    }
                    _approxStandingTileTypeCode = belowTile.Configuration.StepSoundGroup;
                    Swimming = belowTile.Configuration.Components.GetOrDefault<SwimmableComponent>() != null;
                    if (Swimming) {
                        _lastSwimmingStep = timestep;
                    } else if (!_lastSwimmingStep.IsNull()) {
                        _lastSwimmingStep = Timestep.Null;
                    }
                } else {
                    // Keeps swimming while briefly out of water. If the last swimming step is T
                    // and the constant is N, Swimming stays true for every timestep before T + N.
                    if(_lastSwimmingStep + Constants.TimeBeforeExitingSwimmingWhenFloating > timestep) {
                        Swimming = true;
                    }
                }

                // Moves up to the cell the feet occupy, where plants and other compound tiles sit.
                standingPos += Vector3I.Up;
                Tile aboveTile;
                facade.ReadTile(standingPos, TileAccessFlags.None, ChunkFetchKind.PlayerAction, EntityId.NullEntityId, out aboveTile);
                if (aboveTile.Configuration != null) {
                    // Both compound codes are resolved to the core tile before the sound group is
                    // read.
                    if (aboveTile.Configuration.Code == Constants.CompoundCode || aboveTile.Configuration.Code == Constants.CompoundCollisionCode) {
                        Vector3I foundTile;
                        facade.FindReadCompoundTileCore(standingPos, TileAccessFlags.None, ChunkFetchKind.PlayerAction, EntityId.NullEntityId, out foundTile, out aboveTile);
                    }

                    // If the compound lookup yields no configuration, the previous plant sound
                    // group is kept.
                    if (aboveTile.Configuration != null) {
                        PlantConfiguration plantConfig;
                        // A plant uses its current growth stage's sound group; any other tile uses
                        // its own step group.
                        _approxStandingPlantTileTypeCode = GameContext.PlantDatabase.TryGetByTile(aboveTile, out plantConfig) ? plantConfig.GrowthStepSoundGroup(aboveTile) : aboveTile.Configuration.StepSoundGroup;
                    }
                } else {
                    _approxStandingPlantTileTypeCode = null;
                }
                
            } else {
                // No standing position, as when airborne, gets the same floating grace as standing
                // on sky.
                if(_lastSwimmingStep + Constants.TimeBeforeExitingSwimmingWhenFloating > timestep) {
                    Swimming = true;
                }
            }

            if (_prevSayTimestep.IsNull()) {
                // First update starts one step behind the entity, so speech stamped at the current
                // step or later is shown and older speech is ignored.
                _prevSayTimestep = entity.Step - 1;
            }

            // Only strictly newer speech is shown, so a repeated read of the same SayTimestep does
            // not restart the text.
            if (entity.Effects.SayTimestep > _prevSayTimestep) {
                _prevSayTimestep = entity.Effects.SayTimestep;

                string text;
                if(entity.Effects.IsTranslation) {
                    // Translated speech looks up the string by key in the client language and
                    // formats it with the entity's SayParams.
                    text = entity.Effects.SayParams.Format(ClientContext.LanguageDatabase.GetTranslationString(entity.Effects.SayText));
                }
                else {
                    text = entity.Effects.SayText;
                }

                _nameTag.Say(text, entity.Effects.TypeWriterMode, entity.Effects.DialogueTarget);
            }

            _effectRenderer.RenderUpdate(timestep, entity.Effects, entity, this, facade, _renderPosition);

            // Applies the easing once per elapsed update step, so a tick covering three steps
            // moves the emote weight three interpolation steps.
            for (int i = 0; i < updateSteps; i++) {
                if (ActiveEmote != null || BlendedEmote != null) {
                    _emoteFactor = Interpolation.Linear(Constants.PlayerAnimationIdleDecay, _emoteFactor, 1.0f);
                }
                else {
                    _emoteFactor = Interpolation.Linear(Constants.PlayerAnimationIdleDecay, _emoteFactor, 0.0f);
                }
            }

            Heading? lockedHeading = null;
            bool supressHeadLook = false;

            // The local player's heading lock and head-look suppression come from live controller
            // input; other entities report theirs through their logic.
            if(entity.Logic.IsLocallyControlled) {
                lockedHeading = avatarController.LockedHeading;
                supressHeadLook = avatarController.SupressHeadLook;
            }
            else {
                lockedHeading = entity.Logic.LockedHeading();
                supressHeadLook = entity.Logic.SuppressHeadMovement();
            }
            

            var design = CharacterDesign(entity);
            _leftHanded = design.LeftHanded;

            var personality = GameContext.CharacterDesignDatabase.GetPersonalityByCode(design.Personality);

            // Feeds the sampled motion, handedness, swimming and pause state into
            // CharacterAnimation, which produces the walk phase, lean, body heading and head/torso
            // adjustments read by BeforeRender and Render.
            Animation.RenderUpdate(velocity, heading, lockedHeading, supressHeadLook, Swimming, personality, _leftHanded, _paused, updateSteps);
        }

        /// <summary>
        /// Called only when Setup creates a new CharacterAnimation, which happens on first use and
        /// after each reload.
        /// </summary>
        protected abstract CharacterAnimationParameters GetAnimationParameters(Logic.Entity entity);

        /// <summary>
        /// Gives the entity's state at the given timestep. A null standing value means not standing
        /// on a tile, and the camera flag suppresses body rendering.
        /// </summary>
        protected abstract void ReadHistoricalData(
            Logic.Entity entity,
            AvatarController controller,
            Timestep step,
            out Vector3D position,
            out Vector3D velocity, out Heading heading, out Vector3I? standing, out bool camera);

        protected abstract string DisplayName(Logic.Entity entity);

        /// <summary>
        /// Must not return null; DrawOverlay throws if it does, and RenderUpdate and BeforeRender
        /// dereference it directly.
        /// </summary>
        protected abstract CharacterDesign CharacterDesign(Logic.Entity entity);

        protected abstract CharacterOutfit CharacterOutfit(Logic.Entity entity);

        /// <summary>
        /// Builds this frame's pose. Order matters: position history first, then Setup (which may
        /// rebuild the bone queries), then the blended animation query, and finally footstep sounds
        /// at the feet.
        /// </summary>
        public override void BeforeRender(DeviceContext graphics, Vector3D renderOrigin, Logic.Entity entity, AvatarController avatarController, Timestep renderTimestep) {
            Vector3D velocity;
            Heading heading;
            Vector3I? standing;
            // Writes both _renderPosition and _camera, which Render uses afterwards.
            ReadHistoricalData(entity, avatarController, renderTimestep, out _renderPosition, out velocity, out heading, out standing, out _camera);

            // False means no voxel layers are ready yet, so there is nothing to pose.
            if(!Setup(entity)) {
                return;
            }

            if (entity.Logic.IsLocallyControlled && Constants.CameraMode) {
                return;
            }

            // Entities with a custom collision box anchor the name tag at the box center with a
            // smaller raise; others use the feet position raised by 0.8.
            if (entity.Physics.ForceNonDefaultCollisionBox) {
                SetupNameTag(entity, _renderPosition + entity.Physics.CollisionShape.Center, new Vector3D(0, 0.4, -0.2));
            } else {
                SetupNameTag(entity, _renderPosition, new Vector3D(0, 0.8, -0.2));
            }
            
            var personality = GameContext.CharacterDesignDatabase.GetPersonalityByCode(CharacterDesign(entity).Personality);

            string idleAnimation;
            float idleCycle;
            // Chooses an idle (or swim idle) animation and its phase from the timestep, with the
            // parameters' jitter factor, so characters do not idle in lockstep.
            _characterAnimation.QueryPhaseFromTimestep(
                Swimming ? personality.SwimIdleAnimations : personality.IdleAnimations,
                renderTimestep, Animation.Parameters.AnimationJitterFactor, out idleAnimation, out idleCycle);

            if (_paused) {
                // While paused, the idle pose is frozen at the start of its cycle.
                idleCycle = 0;
            }

            // Seeds the query with the idle animation at phase 0 and full weight before the
            // weighted layers below are blended on top.
            _characterAnimation.QueryCycleBlended(CharacterAnimationQuery, idleAnimation, 0, 1);

            float movementFactor;
            float idlenessFactor;
            DetermineAnimationFactors(out movementFactor, out idlenessFactor, Swimming);

            // Cleared so the fallback after the emote layers can tell whether an emote contributed
            // this frame.
            ActiveEmoteAnimation = null;
            BlendedEmoteAnimation = null;
            // Advances each emote slot's phase. This can restart, clamp, chain to the next emote
            // or clear the slot through the ref arguments.
            TriggerEmote(ref ActiveEmote, ref ActiveEmoteCycle, ref _activeEmoteStartTimeStep, entity, renderTimestep);
            TriggerEmote(ref BlendedEmote, ref BlendedEmoteCycle, ref _blendedEmoteStartTimeStep, entity, renderTimestep);

            // Splits the movement weight between walk and run. For example, movementFactor 0.8
            // with WalkRunFactor 0.25 gives walk 0.6 and run 0.2, both at the shared walk phase.
            if (movementFactor > 0.0f) {
                _characterAnimation.QueryCycleBlended(CharacterAnimationQuery, Animation.WalkAnimationLower,
                    Animation.WalkCyclePhase, (1.0f - Animation.WalkRunFactor) * movementFactor);

                _characterAnimation.QueryCycleBlended(CharacterAnimationQuery, Animation.RunAnimationLower,
                    Animation.WalkCyclePhase, Animation.WalkRunFactor * movementFactor);

                // Upper-body walk and run overlays are added only when neither emote slot is set,
                // and only when the animation names are present.
                if (ActiveEmote == null && BlendedEmote == null) {
                    if (!Animation.WalkAnimationUpper.IsNullOrEmpty()) {
                        _characterAnimation.QueryCycleAdditive(CharacterAnimationQuery, Animation.WalkAnimationUpper,
                            Animation.WalkCyclePhase, (1.0f - Animation.WalkRunFactor) * movementFactor);
                    }

                    if (!Animation.RunAnimationUpper.IsNullOrEmpty()) {
                        _characterAnimation.QueryCycleAdditive(CharacterAnimationQuery, Animation.RunAnimationUpper,
                        Animation.WalkCyclePhase, Animation.WalkRunFactor * movementFactor);
                    }
                }
            }

            // Idle weight is 1 minus the movement weight, for example 0.2 when moving at 0.8,
            // unless DetermineAnimationFactors zeroed it for an emote.
            _characterAnimation.QueryCycleBlended(CharacterAnimationQuery, idleAnimation, idleCycle, idlenessFactor);

            if (ActiveEmote != null) {
                // WHY: animation name needs to be resolved after TriggerEmote.
                ActiveEmoteAnimation = ActiveEmote.Animation;
                _characterAnimation.QueryCycleAdditive(CharacterAnimationQuery, ActiveEmoteAnimation,
                    ActiveEmoteCycle, _emoteFactor);
            }

            if (BlendedEmote != null) {
                // WHY: animation name needs to be resolved after TriggerEmote.
                BlendedEmoteAnimation = BlendedEmote.Animation;
                _characterAnimation.QueryCycleAdditive(CharacterAnimationQuery, BlendedEmoteAnimation,
                    BlendedEmoteCycle, _emoteFactor);
            }

            // WHY: animations might not be set on emote triggers.
            if (ActiveEmoteAnimation == null) {
                ActiveEmoteAnimation = idleAnimation;
                ActiveEmoteCycle = idleCycle;
            }
            if (BlendedEmoteAnimation == null) {
                BlendedEmoteAnimation = idleAnimation;
                BlendedEmoteCycle = idleCycle;
            }

            // Applies CharacterAnimation's head and torso adjustments before Update, so the
            // evaluated bone matrices include them.
            CharacterAnimationQuery.SetMatrixTransform("Head", ref Animation.HeadMatrixAdjustment);
            CharacterAnimationQuery.SetMatrixTransform("Torso", ref Animation.TorsoMatrixAdjustment);
            CharacterAnimationQuery.Update();

            // Places the sound emitter at the bottom of the riser shape, so footsteps come from
            // the feet.
            _soundEmitter.Render(_renderPosition + entity.Physics.RiserShape.BottomOffset(), renderOrigin, RenderMode.Normal);

            // Two footstep windows per walk cycle, phase 0–0.2 and 0.5–0.7. For example, phase 0.1
            // plays a step, 0.15 plays nothing, 0.3 clears the latch and 0.55 plays the next step.
            if (Animation.WalkCyclePhase > 0.0f && Animation.WalkCyclePhase < 0.2 ||
                Animation.WalkCyclePhase > 0.5 && Animation.WalkCyclePhase < 0.7) {
                // Uses the entity's current standing position rather than the historical sample,
                // and plays once per window.
                if (entity.Physics.StandingPosition.HasValue && !_playedFootstep) {
                    if (String.IsNullOrEmpty(_approxStandingTileTypeCode)) {
                        // Falls back to a fixed footstep group when the tile gave none.
                        _approxStandingTileTypeCode = "dornenor.sounds.WoodFootSteps";
                    }

                    _soundEmitter.EmitOneOf(_approxStandingTileTypeCode);
                    if (!String.IsNullOrEmpty(_approxStandingPlantTileTypeCode)) {
                        _soundEmitter.EmitOneOf(_approxStandingPlantTileTypeCode);
                    }
                    _playedFootstep = true;
                }
            } else {
                _playedFootstep = false;
            }
        }

        /// <summary>
        /// Computes an emote's phase from its start time and handles the phase range. Below 0 it
        /// restarts. Above 1, a Sticky emote holds at 1 until the phase reaches 2, for example 1.4
        /// stays at 1 while 2.3 restarts. Otherwise it restarts: a looped emote plays again, and a
        /// non-looped one moves to NextInSequence, possibly null. The emoteCycle output is 0
        /// whenever the slot is null.
        /// </summary>
        private void TriggerEmote(ref EmoteConfiguration emote, ref float emoteCycle, ref Timestep startTimestep, Logic.Entity entity, Timestep renderTimestep) {
            emoteCycle = 0;
            if (emote != null) {
                if (startTimestep.IsNull()) {
                    startTimestep = renderTimestep;
                }
                
                // Phase is taken from the time elapsed since the start timestep.
                emoteCycle = _characterAnimation.QueryAnimationPhaseFromTimestep(emote.Animation, renderTimestep - startTimestep);

                if (emoteCycle < 0.0f) {
                    startTimestep = renderTimestep;
                    emoteCycle = 0.0f;
                }

                if (emoteCycle > 1.0f) {
                    if (emote.Sticky && emoteCycle < 2.0f) {
                        emoteCycle = 1.0f;
                    }
                    else {
                        startTimestep = renderTimestep;

                        if (!emote.Looped) {
                            emote = emote.NextInSequence;
                        }

                        if (emote != null) {
                            if (!string.IsNullOrEmpty(emote.Sound)) {
                                // A chained emote's sound is emitted only for the locally
                                // controlled entity.
                                if(entity.Logic.IsLocallyControlled)
                                    _soundEmitter.Emit(emote.Sound);
                            }
                            // WHY: _activeEmote might be a different emote at this point.
                            emoteCycle = _characterAnimation.QueryAnimationPhaseFromTimestep(emote.Animation, renderTimestep - startTimestep);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Overridable so subclasses can change name tag flags or placement; the base passes
        /// DisplayName and whether the entity is locally controlled.
        /// </summary>
        protected virtual void SetupNameTag(Logic.Entity entity, Vector3D renderPosition, Vector3D screenOffset) {
            _nameTag.Setup(renderPosition, screenOffset, DisplayName(entity), entity.Logic.IsLocallyControlled, false, false, false);
        }
        
        /// <summary>
        /// Starts from the animation's moving factor, with idle as its complement. With an active
        /// emote, its suppress flags (or swimming) zero either factor. Only ActiveEmote is checked
        /// here, so swimming alone does not zero anything when the active slot is empty.
        /// </summary>
        protected virtual void DetermineAnimationFactors(out float movementFactor, out float idlenessFactor, bool swimming) {
            movementFactor = Animation.MovingFactor;
            idlenessFactor = 1.0f - movementFactor;

            if (ActiveEmote != null) {
                // Non-short-circuit OR; both operands are plain booleans, so it behaves like the
                // logical form.
                if (ActiveEmote.SuppressMovementEmotes | swimming) {
                    movementFactor = 0.0f;
                }

                if (ActiveEmote.SuppressIdleEmotes | swimming) {
                    idlenessFactor = 0.0f;
                }
            }
        }

        /// <summary>
        /// Draws the body layers on their animated bones, then the held item. It needs BeforeRender
        /// to have run this frame for the pose, position and camera flag to be current.
        /// </summary>
        public override void Render(DeviceContext graphics, ref Matrix4F matrix, Vector3D renderOrigin, Logic.Entity entity, AvatarController avatarController, Timestep renderTimestep, RenderMode renderMode) {
            if (_disposed) {
                throw new ObjectDisposedException("CharacterPainter");
            }

            if (entity == null) {
                throw new ArgumentNullException("entity");
            }
            
            if (entity.Logic == null) {
                throw new ArgumentNullException("entity.Logic");
            }

            if (entity.Logic.IsLocallyControlled && Constants.CameraMode) {
                return;
            }

            if (_characterVoxelModelLayers == null) {
                return;
            }

            if (_camera) {
                return;
            }

            // Effects render before visibility culling, so they still draw when the body itself is
            // culled.
            _effectRenderer.Render(entity, this, renderTimestep, graphics, ref matrix, renderOrigin, renderMode);

            Vector3D renderPosition = _renderPosition;
            
            // Visibility culling applies only in Normal mode; other modes, such as shadow passes,
            // always draw.
            if (renderMode == RenderMode.Normal && !PlayerCanSee(renderPosition, avatarController, renderTimestep, Constants.BaseRendererRadius)) {
                return;
            }

            // Position relative to the render origin, converted to float for the GPU matrices.
            Vector3F renderCenter = (renderPosition - renderOrigin).ToVector3F();

            if (Constants.RenderCollisionShapes) {
                GameContext.DebugGraphics.DrawShape(entity.Physics.BoundingShape, renderPosition, Microsoft.Xna.Framework.Color.Blue, 10000);
                GameContext.DebugGraphics.DrawShape(entity.Physics.RiserShape, renderPosition, Microsoft.Xna.Framework.Color.Pink, 10000);
                GameContext.DebugGraphics.DrawShape(entity.Physics.CollisionShape, renderPosition, Microsoft.Xna.Framework.Color.White, 10000);
            }

            Heading bodyHeading = Animation.BodyHeading;
            float walkLean = Animation.WalkLean;

            // Looking through the local player's eyes hides the head layer unless an emote sets
            // OutOfBodyExperience, which keeps the head visible.
            bool useEyes = renderMode == RenderMode.Normal && (entity.Logic.IsLocallyControlled && avatarController.Camera.LookingThroughEyes());
            
            bool disableEyes = (ActiveEmote != null && ActiveEmote.OutOfBodyExperience) || (BlendedEmote != null && BlendedEmote.OutOfBodyExperience);
            // Mirroring is used only for left-handed designs when neither active emote ignores
            // handedness.
            bool flipHands = _leftHanded && ((ActiveEmote == null || !ActiveEmote.IgnoreHandedness) && (BlendedEmote == null || !BlendedEmote.IgnoreHandedness));

            bool dontDrawHeadLayer = useEyes && !disableEyes;
            bool mapMode = ClientContext.PlayerFacade.RenderHeadsInMapMode;

            bool usingStipple = false;
            EffectTechnique currentShader = graphics.GetShader("FatQuadMesh");
            EffectTechnique stippleShader = graphics.GetShader("FatQuadMeshStipple");
            EffectTechnique shadowMappingShader = graphics.GetShader("FatQuadMeshShadowMapping");
            EffectTechnique shadowMappingStippleShader = graphics.GetShader("FatQuadMeshStippleShadowMapping");
            // Shadow-mapping shader variants are used only when shadow mapping is on and the heads
            // are not being drawn for the map.
            bool doesShadowMaps = Constants.ShadowMapping && !mapMode;
            
            EffectParameter stippleShiftParameter = graphics.GetShaderValueSlot("xStippleShift");
            float stipple = 0;

            EffectParameter zBiasParameter = graphics.GetShaderValueSlot("xZBias");
            float zBias = 0;

            // Body placement: the bone definition's translation, turned 180° about Y, leaned by
            // walkLean about Z, turned to the body heading, moved to the render center lowered by
            // shoulder height, then multiplied by the caller's matrix.
            Matrix4F worldMatrix = Matrix4F.CreateTranslation(_characterAnimation.Translation);

            Matrix4F tmpMatrix;
            tmpMatrix = worldMatrix.RotateUnitY180();
            tmpMatrix = tmpMatrix.RotateUnitZ(walkLean);
            tmpMatrix = tmpMatrix.RotateUnitY(bodyHeading.X);

            tmpMatrix = tmpMatrix.Translate(renderCenter.X, renderCenter.Y - BodyType.ShoulderHeight, renderCenter.Z);
            worldMatrix = tmpMatrix.Multiply(ref matrix);

            // Outside Normal mode the caller's shader stays bound and only the parameters change.
            if(renderMode == RenderMode.Normal)
                graphics.SetShader(doesShadowMaps ? shadowMappingShader : currentShader);

            foreach (var layer in _characterVoxelModelLayers) {
                string boneName = layer.Key;

                if (dontDrawHeadLayer) {
                    if (boneName == "Head") {
                        continue;
                    }
                }
                
                bool renderingHeadFromBehind = false;

                // Map mode draws only the head and ears, and skips merchants and villagers hidden
                // from the map.
                if (mapMode) {
                    if (boneName!="Head" && boneName!="EarRight" && boneName!="EarLeft")
                        continue;

                    if (entity.MerchantEntityLogic != null)
                        continue;

                    var logic = entity.VillagerEntityLogic;
                    if (logic != null && logic.HideFromMap)
                        continue;
                } else {
                    // With transparent third person, the local player's layers other than those
                    // starting with Hand_ are drawn stippled.
                    if (entity.Logic.IsLocallyControlled && renderMode == RenderMode.Normal)
                        if (Constants.TransparentThirdPerson) {
                            if (!boneName.StartsWith("Hand_")) {
                                renderingHeadFromBehind = true;
                            }
                        }

                }

                // Shader and stipple shift change only on transitions between stippled and solid
                // layers, and the parameter is written only when its value changes.
                if (renderingHeadFromBehind) {
                    if (!usingStipple) {
                        if(renderMode == RenderMode.Normal)
                            graphics.SetShader(doesShadowMaps ? shadowMappingStippleShader : stippleShader);
                        if (stipple != 1.0f) {
                            stipple = 1.0f;
                            stippleShiftParameter.SetValue(stipple);
                        }
                        usingStipple = true;
                    }
                } else {
                    if (usingStipple) {
                        if (renderMode == RenderMode.Normal)
                            graphics.SetShader(doesShadowMaps ? shadowMappingShader : currentShader);
                        if (stipple != 0.0f) {
                            stipple = 0.0f;
                            stippleShiftParameter.SetValue(stipple);
                        }
                        usingStipple = false;
                    }
                }


                // Inverse of the bone's T-pose matrix, which moves the layer's model from its
                // T-pose position into bone-local space.
                Matrix4F invertedBoneTransform = CharacterAnimationTPose.InvertedBoneMatrix(boneName);

                // The map head is drawn full bright and pulled forward by a large Z bias, and both
                // values are restored after the layer.
                if(mapMode) {
                    Vector3F amb = graphics.GetShaderValueVector3F("xAmbientColor");
                    graphics.SetShaderValue("xAmbientColor", Vector3F.One);

                    graphics.SetShaderValue("xZBias", -10.0f);

                    //get direction
                    var eyeForward = avatarController.Camera.TrueCameraForward().ToVector3D();
                    const double offset = 0.0005;
                    // When the camera looks almost straight up or down (horizontal components
                    // under 0.0005), the signs of those tiny X and Z components are set against
                    // the camera up vector, depending on whether the view points up or down, so
                    // the head heading taken from them is stable.
                    if(Math.Abs(eyeForward.X)<offset && Math.Abs(eyeForward.Z)<offset) {
                        var camUp = avatarController.Camera.CameraUp();
                        if(eyeForward.Y>0) {
                            if(camUp.X>0 && eyeForward.X>0 || camUp.X<0 &&  eyeForward.X<0)
                                eyeForward.X = -eyeForward.X;
                            if(camUp.Z>0 && eyeForward.Z>0 || camUp.Z<0 &&  eyeForward.Z<0)
                                eyeForward.Z = -eyeForward.Z;
                        } else {
                            if(camUp.X>0 && eyeForward.X<0 || camUp.X<0 &&  eyeForward.X>0)
                                eyeForward.X = -eyeForward.X;
                            if(camUp.Z>0 && eyeForward.Z<0 || camUp.Z<0 &&  eyeForward.Z>0)
                                eyeForward.Z = -eyeForward.Z;
                        }
                    }

                    // Flips the vertical part so the head faces back toward the viewer.
                    eyeForward.Y = -eyeForward.Y;

                    Heading renderHeading = Heading.FromVector(eyeForward);
                    Matrix4F renderHeadingM = renderHeading.ToMatrix();

                    // Villagers' heads use the full map scale; all other characters use half.
                    var scale = entity.VillagerEntityLogic != null? Constants.MapHeadRenderScale : Constants.MapHeadRenderScale/2;

                    if(boneName =="Head") {
                        // Head height is the Y translation of the head's T-pose matrix plus 0.2,
                        // used to center every map-mode layer on the head.
                        var headCoord = CharacterAnimationTPose.BoneMatrix(boneName);
                        _headHeight = new Vector3F(0, headCoord.M42+0.2f, 0);
                    }

                    var baseMatrix = CharacterAnimationTPose.BoneMatrix(boneName);
                    //rendering pipeline:
                    // this -> render head model -> world -> camera -> map position 

                    invertedBoneTransform = Matrix4F.CreateTranslation(-_headHeight) // decenter all matrixes on the head position
                                                        .Multiply(ref invertedBoneTransform) // remove reverse position transform -> put model at top
                                                        .Multiply(ref baseMatrix) //fix the translation from head position
                                                        .Rotate(-MathF.HalfPi, Vector3F.UnitY) //turn head 90 degrees 
                                                        .Multiply(ref renderHeadingM)// rotate head to proper gaze direction
                                                        .Scale(scale) // add scaling to zoom into head 
                                                        .Translate(renderCenter) //change the axis system so local origin is position of entity
                                                        .Multiply(ref matrix); // put in global coords

                    layer.Value.Render(graphics, ref invertedBoneTransform);
                    graphics.SetShaderValue("xZBias", 0.0f);
                    graphics.SetShaderValue("xAmbientColor", amb);
                    // Map-mode layers skip the normal bone path below.
                    continue;
                }

                // Normal path: turns the model 90° left, removes its T-pose placement, then
                // applies the animated bone matrix.
                Matrix4F boneTransform = RotatedUnitYLeft90.Multiply(ref invertedBoneTransform);

                // Mirroring takes the opposite side's animated bone, such as "ArmLeft" for layer
                // "ArmRight", and mirrors across X before and after. Keys without Right or Left
                // map to themselves and are mirrored in place.
                if (flipHands) {
                    string keysHelper;

                    if (_rightHandedtoLeftHandedKeys.TryGetValue(boneName, out keysHelper)) {
                        Matrix4F tempBoneMatrix = CharacterAnimationQuery.BoneMatrix(keysHelper);
                        Matrix4F combined = boneTransform.FlipX();
                        combined = combined.Multiply(ref tempBoneMatrix);
                        boneTransform = combined.FlipX();
                    }
                    else {
                        Matrix4F tempBoneMatrix = CharacterAnimationQuery.BoneMatrix(boneName);
                        boneTransform = boneTransform.Multiply(ref tempBoneMatrix);
                    }
                } else {
                    Matrix4F tempBoneMatrix = CharacterAnimationQuery.BoneMatrix(boneName);
                    boneTransform = boneTransform.Multiply(ref tempBoneMatrix);
                }
                

                Matrix4F combinedBoneTransform = boneTransform.Multiply(ref worldMatrix);

                // Per-bone depth bias to order overlapping layers. For example, a bone bias of 3
                // gives -0.0003; it is written only when it differs from the last value.
                float tempZBias = -0.0001f * _characterAnimation.BoneZBias(boneName);

                if (tempZBias != zBias) {
                    zBias = tempZBias;
                    zBiasParameter.SetValue(zBias);
                }

                layer.Value.Render(graphics, ref combinedBoneTransform);
            }
            // Restores zero Z bias and the plain shader after the layers, so later draws are not
            // offset.
            if (0f != zBias) {
                zBias = 0;
                zBiasParameter.SetValue(zBias);
            }

            if(renderMode == RenderMode.Normal)
                graphics.SetShader(Constants.ShadowMapping ? shadowMappingShader : currentShader);

            // Clears the stipple shift if the last layer left it set.
            if (usingStipple) {
                if (stipple != 0.0f) {
                    stipple = 0.0f;
                    stippleShiftParameter.SetValue(stipple);
                }
            }

            if (entity.Inventory != null) {
                // The local player's held item comes from the controller's selection, others' from
                // their inventory; a render override item replaces either.
                Item itemInHand = entity.Logic.IsLocallyControlled ? avatarController.ActiveItem(entity).Item : entity.Inventory.ActiveItem().Item;
                var overrideRenderItem = entity.Inventory.RenderOverrideItem();
                if(!ReferenceEquals(overrideRenderItem, Item.NullItem))
                    itemInHand = overrideRenderItem;

                const string boneName = "Item_Right";

                // Drawn only when an item is held and the body has an "Item_Right" bone in its
                // T-pose.
                if (!ReferenceEquals(itemInHand, Item.NullItem) && CharacterAnimationTPose.HasBone(boneName)) {
                    Matrix4F bone = CharacterAnimationQuery.BoneMatrix(boneName);

                    // Item orientation on the hand bone. For mirrored hands it is turned π about Z
                    // and flipped before and after the bone. It then gets the same 180°, lean and
                    // heading turns as the body, but only the shoulder offset is applied; the
                    // world position is passed to the item renderer separately.
                    Matrix4F boneTransform = RotateYMinusHalfPi;

                    if (flipHands) {
                        tmpMatrix = boneTransform.RotateUnitZ(MathF.Pi);
                        boneTransform = tmpMatrix.FlipX();
                    }

                    boneTransform = boneTransform.Multiply(ref bone);

                    if (flipHands) {
                        boneTransform = boneTransform.FlipX();
                    }

                    tmpMatrix = boneTransform.RotateUnitY180();
                    tmpMatrix = tmpMatrix.RotateUnitZ(walkLean);
                    tmpMatrix = tmpMatrix.RotateUnitY(bodyHeading.X);

                    boneTransform = tmpMatrix.Translate(new Vector3F(0.0f, -BodyType.ShoulderHeight, 0.0f));

                    ClientContext.ItemRendererManager.Render(itemInHand, graphics, ref boneTransform, renderPosition, renderOrigin,
                            ref matrix, renderTimestep, ActiveEmoteAnimation, ActiveEmoteCycle, renderMode, flipHands);
                }
            }
        }

        /// <summary>
        /// Sets the disposed flag first so later RenderUpdate, Render and Setup calls throw. Then
        /// it disposes the binding, layers, name tag and sound emitter, returns the effect renderer
        /// to its pool and deallocates both bone queries.
        /// </summary>
        protected override void Dispose(bool disposing) {
            _disposed = true;

            if (disposing) {
                if (_characterDesignBinding != null) {
                    _characterDesignBinding.Dispose();
                    _characterDesignBinding = null;
                }

                if (_characterVoxelModelLayers != null) {
                    foreach (KeyValuePair<string, Drawable> layer in _characterVoxelModelLayers) {
                        layer.Value.Dispose();
                    }

                    _characterVoxelModelLayers = null;
                }

                if (_nameTag != null) {
                    _nameTag.Dispose();
                    _nameTag = null;
                }

                if (_effectRenderer != null) {
                    _effectRenderer.Dispose();
                    Allocator.EffectRenderer.Release(ref _effectRenderer);
                }

                if (_soundEmitter != null) {
                    _soundEmitter.Dispose();
                    _soundEmitter = null;
                }

                if (CharacterAnimationQuery != null)
                    BoneQuery.Deallocate(ref CharacterAnimationQuery);

                if (CharacterAnimationTPose != null) 
                    BoneQuery.Deallocate(ref CharacterAnimationTPose);
            }
        }

        /// <summary>
        /// Returns whether voxel layers exist to draw. Steps: detect a reload, lazily create
        /// Animation and the name tag, pick the design and outfit, update the binding, and rebuild
        /// layers and bone queries when dirty. A rebuild is retried on later calls until the
        /// binding supplies drawables.
        /// </summary>
        private bool Setup(Logic.Entity entity) {
            if (_disposed) {
                throw new ObjectDisposedException("CharacterPainter");
            }

            // A content reload marks the model dirty and drops the animation query and Animation,
            // so they are recreated with the new data.
            if (GameContext.ReloadRevision != _reloadRevision) {
                _reloadRevision = GameContext.ReloadRevision;
                _characterModelDirty = true;
                CharacterAnimationQuery = null;
                Animation = null;
            }

            if (Animation == null) {
                Animation = new CharacterAnimation(GetAnimationParameters(entity));
            }

            if (_nameTag == null) {
                _nameTag = ClientContext.NameTagRenderer.RegisterNameTag(entity.Id);
            }

            var charDesign = CharacterDesign(entity);
            var charOutfit = CharacterOutfit(entity);

            // For the local player, an initialized design from the player facade is used instead
            // of the entity's, so edits show live.
            if (ClientContext.PlayerFacade.IsLocalPlayer(entity) && !ClientContext.PlayerFacade.GetCharacterDesign().IsUninitialized()) {
                charDesign = ClientContext.PlayerFacade.GetCharacterDesign();

                // On the character creator's Eyes tab, a cloned outfit without the accessory is
                // shown; cloning leaves the entity's own outfit unchanged.
                if (ClientContext.OverlayController.CharacterCreator.IsOpen() && ClientContext.OverlayController.CharacterCreator.CurrentTab == CharacterCreatorController.CharCreatorTab.Eyes) {
                    charOutfit = charOutfit.Clone();
                    charOutfit.UnequipClothingInSlot(Dornenor.Player.CharacterOutfit.ClothingSlot.Accessory);
                }
            }

            _characterDesignBinding.Update(charDesign, charOutfit);

            if (_characterDesignBinding.PollChanged()) {
                _characterModelDirty = true;
            }

            if (_characterModelDirty) {
                // A null result means the drawables are not ready; the old layers are kept and the
                // dirty flag stays set, so the next call tries again.
                var newDrawables = _characterDesignBinding.FetchDrawables();
                if (newDrawables != null) {
                    // Old layer drawables are disposed before being replaced.
                    if (_characterVoxelModelLayers != null) {
                        foreach (KeyValuePair<string, Drawable> layer in _characterVoxelModelLayers) {
                            layer.Value.Dispose();
                        }
                    }

                    _characterVoxelModelLayers = newDrawables;

                    _characterModelDirty = false;

                    _leftHanded = charDesign.LeftHanded;
                    _rightHandedtoLeftHandedKeys = new Dictionary<string, string>();
                    foreach (var itr in _characterVoxelModelLayers) {
                        string key = itr.Key;
                        // For example, "ArmRight" maps to "ArmLeft" and "Head" maps to itself. The
                        // second test checks the original key, so its replacement wins when a key
                        // contains both words.
                        if (itr.Key.Contains("Right")) key = itr.Key.Replace("Right", "Left");
                        if (itr.Key.Contains("Left")) key = itr.Key.Replace("Left", "Right");
                        _rightHandedtoLeftHandedKeys.Add(itr.Key, key);
                    }

                    BodyType = charDesign.ResolveBodyType();

                    _characterAnimation = GameContext.AnimationDatabase.GetBoneDefinition(BodyType.BoneAnimations);

                    // T-pose query: the body type's T-pose emote at phase 0 and full weight,
                    // evaluated with Update and then used to build the inverted bone matrices that
                    // the render loops read.
                    CharacterAnimationTPose = _characterAnimation.CreateQuery();
                    _characterAnimation.QueryCycleBlended(CharacterAnimationTPose, BodyType.TPoseEmote, 0.0f, 1.0f);
                    CharacterAnimationTPose.Update();
                    CharacterAnimationTPose.BuildInvertedBones();

                    CharacterAnimationQuery = _characterAnimation.CreateQuery();

                    // Every layer must name a bone in the skeleton; an unknown layer throws and
                    // stops the rebuild.
                    foreach (KeyValuePair<string, Drawable> layer in _characterVoxelModelLayers) {
                        if (!CharacterAnimationTPose.HasBone(layer.Key)) {
                            throw new Exception("Unrecognized characterVoxelModelLayer: " + layer.Key);
                        }
                    }
                }
            }

            // Tells the facade whether the local player's model is still pending, whether because
            // the binding is not ready, a rebuild is outstanding or no layers exist.
            if (ClientContext.PlayerFacade.IsLocalPlayer(entity))
            ClientContext.PlayerFacade.SetCharacterModelDirty(
                _characterDesignBinding.NotReady() || _characterModelDirty ||
                _characterVoxelModelLayers == null);

            return _characterVoxelModelLayers != null;
        }

        /// <summary>
        /// Blended emotes go to the blended slot and all others to the active slot, each with its
        /// own start timestep.
        /// </summary>
        public sealed override void StartEmote(Logic.Entity entity, Timestep step, EmoteConfiguration emote) {
            if (emote.Blended) {
                InnerStartEmote(ref BlendedEmote, ref _blendedEmoteStartTimeStep, step, emote);
            }
            else
                InnerStartEmote(ref ActiveEmote, ref _activeEmoteStartTimeStep, step, emote);
        }

        /// <summary>
        /// Ignores a request for the same looped emote already playing, compared by Reference.
        /// Otherwise it stops the old emote's sound if KillSound is set, stores the new emote and
        /// either clears the slot (for an idle-animation emote) or plays its sound and records the
        /// start step.
        /// </summary>
        private void InnerStartEmote(ref EmoteConfiguration emoteType, ref Timestep startTimestep, Timestep step, EmoteConfiguration emote) {
            // ReSharper disable once PossibleNullReferenceException
            if (emoteType != null && emoteType.Reference == emote && emoteType.Looped) {
                return;
            }

            if (emoteType != null && !emoteType.Sound.IsNullOrEmpty() && emoteType.KillSound) {
                _soundEmitter.Stop(emoteType.Sound);
            }

            emoteType = emote;

            if (emoteType.Reference.IsIdleAnimation) {
                emoteType = null;
            } else {
                if (!emoteType.Sound.IsNullOrEmpty()) {
                    _soundEmitter.Emit(emoteType.Sound);
                }
                startTimestep = step;
            }
        }

        /// <summary>
        /// Clears both slots without stopping any emote sound; the start timesteps are left as they
        /// are, and InnerStartEmote overwrites them on the next start.
        /// </summary>
        public sealed override void StopEmote(Logic.Entity entity) {
            ActiveEmote = null;
            BlendedEmote = null;
        }

        /// <summary>
        /// Draws the character in its idle pose into the caller's matrix, with no world placement,
        /// heading or lean. Matrix adjustments are cleared, so head and torso adjustments from
        /// BeforeRender are left out. It throws if the design, personality or design database is
        /// missing.
        /// </summary>
        public void DrawOverlay(DeviceContext graphics, Logic.Entity entity, ref Matrix4F matrix, Timestep renderTimestep) {
            if (!Setup(entity)) {
                return;
            }

            if (GameContext.CharacterDesignDatabase == null) {
                throw new Exception("GameContext.CharacterDesignDatabase == null");
            }
            var design = CharacterDesign(entity);
            if (design == null) {
                throw new Exception("CharacterDesign == null");
            }
            var personality = GameContext.CharacterDesignDatabase.GetPersonalityByCode(design.Personality);
            if (personality == null) {
                throw new Exception("personality == null");
            }

            bool flipHands = _leftHanded && ((ActiveEmote == null || !ActiveEmote.IgnoreHandedness) && (BlendedEmote == null || !BlendedEmote.IgnoreHandedness));

            string idleAnimation;
            float idleCycle;
            // Always uses the land idle animations, even while swimming.
            _characterAnimation.QueryPhaseFromTimestep(personality.IdleAnimations, renderTimestep, Animation.Parameters.AnimationJitterFactor, out idleAnimation, out idleCycle);
            _characterAnimation.QueryCycleBlended(CharacterAnimationQuery, idleAnimation, idleCycle, 1.0f);
            CharacterAnimationQuery.ClearMatrixTransforms();
            CharacterAnimationQuery.Update();

            foreach (KeyValuePair<string, Drawable> layer in _characterVoxelModelLayers) {
                string boneName = layer.Key;

                Matrix4F invertedBoneTransform = CharacterAnimationTPose.InvertedBoneMatrix(boneName);

                Matrix4F boneTransform = RotatedUnitYLeft90;
                boneTransform = boneTransform.Multiply(ref invertedBoneTransform);

                if (flipHands) {
                    string keysHelper;

                    if (_rightHandedtoLeftHandedKeys.TryGetValue(boneName, out keysHelper)) {
                        Matrix4F tempBoneMatrix = CharacterAnimationQuery.BoneMatrix(keysHelper);
                        Matrix4F combined = boneTransform.FlipX();
                        combined = combined.Multiply(ref tempBoneMatrix);
                        boneTransform = combined.FlipX();
                    }
                    else {
                        Matrix4F tempBoneMatrix = CharacterAnimationQuery.BoneMatrix(boneName);
                        boneTransform = boneTransform.Multiply(ref tempBoneMatrix);
                    }
                } else {
                    Matrix4F tempBoneMatrix = CharacterAnimationQuery.BoneMatrix(boneName);
                    boneTransform = boneTransform.Multiply(ref tempBoneMatrix);
                }

                // Same final placement as the body in Render, without the walk lean or body
                // heading.
                boneTransform = boneTransform.Translate(_characterAnimation.Translation);
                boneTransform = boneTransform.RotateUnitY180();
                boneTransform = boneTransform.Translate(0.0f, -BodyType.ShoulderHeight, 0.0f);

                // Z bias is written for every layer and reset to zero after the loop.
                graphics.SetShaderValue("xZBias", -0.0001f * _characterAnimation.BoneZBias(boneName));

                Matrix4F combinedBoneTransform = boneTransform.Multiply(ref matrix);

                layer.Value.Render(graphics, ref combinedBoneTransform);
            }

            graphics.SetShaderValue("xZBias", 0.0f);
        }

        /// <summary>
        /// Returns false with zero values while Animation is null, that is before the first Setup
        /// and after a reload until Setup runs again.
        /// </summary>
        public bool TryGetLeanAndHeading(out Heading bodyHeading, out float walkTurnLean) {
            if (Animation == null) {
                bodyHeading = Heading.Zero;
                walkTurnLean = 0.0f;
                return false;
            }

            bodyHeading = Animation.BodyHeading;
            walkTurnLean = Animation.WalkLean;
            return true;
        }
    }
}
