/*
 * Draws a tile entity as layered voxel models posed by a bone skeleton, with emotes as the only
 * animation it blends in. RenderUpdate eases _emoteFactor toward 1 while an emote is active and
 * toward 0 otherwise. Render advances the emote's phase from its start timestep and handles
 * sticky, looped and chained emotes. It then draws each layer through its inverted T-pose bone,
 * its animated bone, the model matrix and the caller's matrix. Setup lazily fetches the layers and
 * builds both bone queries, and drawing goes ahead only once it returns true. Derived classes
 * supply the position, rotation, tile configuration and layers.
 */
using System;
using System.Collections.Generic;
using Plukit.Base;
using Dornenor.Client;
using Dornenor.Core;
using Dornenor.Draw;
using Dornenor.Effects;
using Dornenor.Gfx;
using Dornenor.Logic;
using Dornenor.Sound;
using Dornenor.Tiles;

namespace Dornenor.Rendering
{
	public abstract class AnimatedTilePainter : EntityPainter
	{
		private EffectRenderer _effectRenderer = Allocator.EffectRenderer.Allocate();
		private EmoteConfiguration _activeEmote;
		protected AnimationDatabase.ParamAnimation ParamAnimation;
		private BoneDefinition _animation;
		private BoneQuery _animationQuery;
		private BoneQuery _animationTPose;
		/// <summary>
		/// Blend weight between 0 and 1 handed to QueryCycleBlended, so emotes fade in and out
		/// instead of snapping.
		/// </summary>
		private float _emoteFactor;
		/// <summary>
		/// A null value means the start is still unset, and Render then fills it with the first
		/// render timestep it sees.
		/// </summary>
		private Timestep _emoteStartTimeStep;
		private SoundEmitter _soundEmitter = new SoundEmitter(SoundEmitterVolumeGroup.Sounds);
		private Dictionary<string, Drawable> _voxelModelLayers;

		private float _emoteCycle;
		/// <summary>
		/// Makes BeforeRender restore the entity's stored emote only on its first call.
		/// </summary>
		private bool _initialEmotePlayed;

		private bool _disposed;
		protected abstract void ReadHistoricalData(Entity entity, EntityUniverseFacade facade, Timestep step, out Vector3D position, out Vector3D velocity, out Vector2F heading);
		/// <summary>
		/// Render calls EntityPosition and EntityRotation every frame, and Setup calls
		/// GetTileConfiguration and FetchCharacterLayeredDrawable.
		/// </summary>
		protected abstract Vector3D EntityPosition(Timestep renderTimestep, Entity entity);
		protected abstract float EntityRotation(Entity entity);
		protected abstract TileConfiguration GetTileConfiguration(Entity entity);
		protected abstract Dictionary<string, Drawable> FetchCharacterLayeredDrawable(Entity entity);

		public override void RenderUpdate(Timestep timestep, Entity entity, AvatarController avatarController, EntityUniverseFacade facade, int updateSteps)
		{
			// Update particle effects
			_effectRenderer.RenderUpdate(timestep, entity.Effects, entity, this, facade, entity.Physics.Position);

			// Move toward or away the emote animation
			for(int n = 0; n < updateSteps; n++)
			{
				// Runs once per elapsed update step, so the easing rate follows simulation steps
				// rather than rendered frames.
				_emoteFactor = Interpolation.Linear(Constants.PlayerAnimationIdleDecay, _emoteFactor, _activeEmote != null ? 1f : 0f);
			}

			// Prepares layers and bone queries ahead of Render; the result is ignored here because
			// Render checks Setup again.
			Setup(entity);
		}

		public EmoteConfiguration GetAnimation()
		{
			return _activeEmote;
		}

		public override void Render(DeviceContext graphics, ref Matrix4F matrix, Vector3D renderOrigin,
			Entity entity, AvatarController avatarController, Timestep renderTimestep, RenderMode renderMode)
		{
			// Inside mode draws nothing at all, not even effects.
			if(renderMode == RenderMode.Inside)
			{
				return;
			}

			_effectRenderer.Render(entity, this, renderTimestep, graphics, ref matrix, renderOrigin, renderMode);

			// Effects are drawn before this check, so they still appear when custom rendering is
			// off or no layers are available.
			if(!Setup(entity))
			{
				return;
			}

			Vector3D position3D = EntityPosition(renderTimestep, entity);
			float rotation = EntityRotation(entity);
			Vector3F position = (position3D - renderOrigin).ToVector3F();

	
			Matrix4F translationMatrix;
			Matrix4F modelMatrix;

			if(_activeEmote != null)
			{
				if(_emoteStartTimeStep.IsNull())
				{
					_emoteStartTimeStep = renderTimestep;
				}

				// The phase runs from 0 at the emote's start and passes 1 once its animation has
				// played through, which the checks below handle.
				_emoteCycle = _animation.QueryAnimationPhaseFromTimestep(_activeEmote.Animation, renderTimestep - _emoteStartTimeStep);

				// A render timestep earlier than the stored start gives a negative phase, so the
				// timer restarts from the current step.
				if(_emoteCycle < 0.0f)
				{
					// Reset to avoid negative emote cycles
					_emoteStartTimeStep = renderTimestep;
					_emoteCycle = 0.0f;
				}

				if(_emoteCycle > 1.0f)
				{
					// A sticky emote holds its last frame. Any other emote restarts or moves to
					// the next emote.
					if(_activeEmote.Sticky)
					{
						_emoteCycle = 1.0f;
					}
					else
					{
						// Restarts the timer, keeps a looped emote, and otherwise moves to
						// NextInSequence, which ends the emote when it is null. The next emote's
						// sound plays only for a locally controlled entity.
						_emoteStartTimeStep = renderTimestep;
						if(!_activeEmote.Looped)
						{
							_activeEmote = _activeEmote.NextInSequence;
						}
						if(_activeEmote != null)
						{
							if(_activeEmote.Sound != "")
								if(entity.Logic.IsLocallyControlled) _soundEmitter.Emit(_activeEmote.Sound);
							_emoteCycle = _animation.QueryAnimationPhaseFromTimestep(_activeEmote.Animation, renderTimestep - _emoteStartTimeStep);
						}
					}
				}

				if(_activeEmote != null)
				{
					string exemotion = _activeEmote.Animation;
					_animation.QueryCycleBlended(_animationQuery, exemotion, _emoteCycle, _emoteFactor);
				}
			}
			// Evaluated every frame, whether or not an emote was blended in above.
			_animationQuery.Update();

			if(renderMode == RenderMode.Normal)
			{
				_soundEmitter.Render(entity.Physics.Position, renderOrigin, renderMode);
				// The sound is positioned before the visibility cull, so it stays audible
				// off-screen. Only Normal mode culls; the other non-Inside modes always draw.
				if(!PlayerCanSee(EntityPosition(renderTimestep, entity), avatarController, renderTimestep, Constants.BaseRendererRadius)) return;
			}

			translationMatrix = Matrix4F.Identity;
			// The model matrix combines the animation's own translation, the entity's rotation
			// about Y, and the position relative to the render origin, which keeps the float
			// values small.
			var rotationMatrix = Matrix4F.CreateTranslation(_animation.Translation);
			rotationMatrix = rotationMatrix.Rotate(rotation, Vector3F.UnitY);
			modelMatrix = rotationMatrix.Translate(position);
			
			foreach(KeyValuePair<string, Drawable> pair in _voxelModelLayers)
			{
				// Handle transparency due to emotes
				if(ParamAnimation != null && _activeEmote != null)
				{
					// A layer whose visibility for this emote and phase is zero or below is
					// skipped for the frame.
					if(ParamAnimation.ReadVisibility(pair.Key, _activeEmote.Animation, _emoteCycle) <= 0.0f) continue;
				}

				// The inverted T-pose matrix takes the layer out of its rest pose, and the
				// animated bone matrix then poses it. translationMatrix is the identity, so the
				// product simply starts from these.
				Matrix4F localInvertedTPoseMatrix = _animationTPose.InvertedBoneMatrix(pair.Key);
				Matrix4F localAnimatedTransformMatrix = _animationQuery.BoneMatrix(pair.Key);
				rotationMatrix = translationMatrix.Multiply(ref localInvertedTPoseMatrix);
				rotationMatrix = rotationMatrix.Multiply(ref localAnimatedTransformMatrix);
				rotationMatrix = rotationMatrix.Multiply(ref modelMatrix);
				
				Matrix4F combinedMatrix = rotationMatrix.Multiply(ref matrix);
				pair.Value.Render(graphics, ref combinedMatrix);
			}
		}

		public override void ClientUpdate(Timestep timestep, Entity entity, AvatarController avatarController, EntityUniverseFacade facade)
		{

		}

		public override void ClientPostUpdate(Timestep timestep, Entity entity,
			AvatarController avatarController, EntityUniverseFacade facade)
		{

		}

		public override void BeforeRender(DeviceContext graphics, Vector3D renderOrigin, Entity entity, AvatarController avatarController, Timestep renderTimestep)
		{
			if(!_initialEmotePlayed)
			{
				_initialEmotePlayed = true;
				// SetInitialEmote keeps only sticky emotes, so any other stored emote is dropped.
				if(entity.TileStateEntityLogic.HasActiveEmote())
				{
					EmoteConfiguration config = GameContext.EmoteDatabase.Get(entity.TileStateEntityLogic.GetActiveEmote());
					SetInitialEmote(entity, config);
				}
			}
		}

		protected override void Dispose(bool disposing)
		{
			if(_disposed)
			{
				throw new Exception();
			}

			_disposed = true;

			if(disposing)
			{
				// Releases the sound emitter, returns the effect renderer to its pool, and
				// deallocates both bone queries.
				_voxelModelLayers = null;

				if(_soundEmitter != null)
				{
					_soundEmitter.Dispose();
					_soundEmitter = null;
				}

				if(_effectRenderer != null)
				{
					_effectRenderer.Dispose();
					Allocator.EffectRenderer.Release(ref _effectRenderer);
				}

				if(_animationQuery != null) BoneQuery.Deallocate(ref _animationQuery);
				if(_animationTPose != null) BoneQuery.Deallocate(ref _animationTPose);
			}
		}

		private bool Setup(Entity entity)
		{
			// Checked on every call, so switching custom rendering off stops drawing at once.
			if(!GetTileConfiguration(entity).UseCustomRendering)
			{
				return false;
			}

			if(_voxelModelLayers == null)
			{
				_voxelModelLayers = FetchCharacterLayeredDrawable(entity);
				// A null result leaves the field null, so the fetch is retried on the next call.
				if(_voxelModelLayers == null) return false;
			}

			if(_animationQuery == null)
			{
				_animation = entity.Logic.AnimationFacade.BoneDefinition();
				_animationTPose = _animation.CreateQuery();
				// The T-pose is evaluated at phase 0 with full weight and inverted once. Every
				// layer key must name a bone in it, or Setup throws.
				_animation.QueryCycleBlended(_animationTPose, "tpose", 0.0f, 1.0f);
				_animationTPose.Update();
				_animationTPose.BuildInvertedBones();
				_animationQuery = _animation.CreateQuery();

				foreach(KeyValuePair<string, Drawable> pair in _voxelModelLayers)
				{
					// Throw error if invalid animation layer has been found
					if(!_animationTPose.HasBone(pair.Key)) throw new Exception("Unrecognized layer in AnimatedTilePainter: " + pair.Key);
				}
			}

			return true;
		}

		public sealed override void StartEmote(Entity entity, Timestep step, EmoteConfiguration emote)
		{
			// Requesting the looped emote that is already running is ignored, so its cycle and
			// sound are not restarted.
			if(_activeEmote != null && _activeEmote.Reference == emote && _activeEmote.Looped)
			{
				return;
			}

			// Stops the previous emote's sound before switching, so two emote sounds never
			// overlap.
			if(_activeEmote != null && !_activeEmote.Sound.IsNullOrEmpty())
				_soundEmitter.Stop(_activeEmote.Sound);

			_activeEmote = emote;

			if(!_activeEmote.Sound.IsNullOrEmpty())
				_soundEmitter.Emit(_activeEmote.Sound);

			// Render measures the phase from this step; a null step is replaced there by the first
			// render timestep.
			_emoteStartTimeStep = step;
		}

		public override void SetInitialEmote(Entity entity, EmoteConfiguration emote)
		{
			if(emote.Sticky)
			{
				_activeEmote = emote;
				// Measures elapsed time from step 1. Unless the animation is longer than that
				// span, the phase exceeds 1 and the sticky rule holds the final frame.
				_emoteStartTimeStep = new Timestep(1);
			}
		}
	}
}
