/*
 * Draws the rod in hand and, while the item's `StateLogic` reports a cast, a bobbing indicator at
 * the cast location, with reel sound and particles on frames where the animator's "bobSplash"
 * value is positive. One instance serves every rod, so `ReadyRenderer` must run for an item before
 * `Render`: it loads the indicator drawable from the item's fishing component and builds the hand
 * matrices. The bob position and direction live on the renderer itself and advance on each
 * `Render` call.
 */
using Plukit.Base;
using Dornenor.Draw;
using Dornenor.Gatherables;
using Dornenor.Rendering;
using Dornenor.Sound;
using Dornenor.Voxel;

namespace Dornenor.Items.Gathering.Rod {
	internal sealed class RodToolRenderer : ItemRenderer {
		private double _bobOffset;
		private bool _flipVelocity;
		private readonly SoundEmitter _soundEmitter = new SoundEmitter(SoundEmitterVolumeGroup.Sounds);
		private Drawable _indicator;
		private Matrix4F _inHandMatrix;
		private Matrix4F _leftInHandMatrix;
		private FishingComponent _fishingComponent;

		public RodToolRenderer() {
			_soundEmitter.Volume = 1.0f;
		}

		/// <summary>
		/// The indicator drawable is fetched synchronously on every call, replacing the previous
		/// one.
		/// </summary>
		public override ItemRenderer ReadyRenderer(Item item) {
			_fishingComponent = item.Configuration.Components.Get<FishingComponent>();
			_indicator = VoxelResourceLoader.FetchVoxelDrawableSync(GameContext.Resources, _fishingComponent.Indicator);

			var t = item as RodTool;
			// The particle source is built only once per item; AssignFrom clears
			// ParticleSourceReady so a reassigned item rebuilds it. The in-hand matrices belong to
			// this shared renderer, so they are built for whichever item is readied.
			if (t != null && !t.ParticleSourceReady) {
				t.ParticleSource = new Particles.ParticleSource(GameContext.ParticleDatabase.GetParticle(_fishingComponent.ReelEffect).ParticleData) {
					EmitDuration = 0,
				};
				t.ParticleSourceReady = true;
			}
			var v = item.Configuration.UsageOffset;
			var cm = item.Configuration.RotationMatrix;
			_inHandMatrix = Matrix4F.CreateTranslationAndMultiply(v, ref cm).Scale(item.Configuration.InHandScale);
			// The left-hand matrix uses the same offset with Z mirrored.
			v.Z *= -1;
			_leftInHandMatrix = Matrix4F.CreateTranslationAndMultiply(v, ref cm).Scale(item.Configuration.InHandScale);

			return this;
		}

		/// <summary>
		/// The hand transform is applied to the item matrix, then shifted by the player's offset
		/// from the render origin.
		/// </summary>
		public override void Render(Item item, DeviceContext graphics, ref Matrix4F itemMatrix, Vector3D playerPosition, Vector3D renderOrigin, ref Matrix4F matrix, Timestep renderTimestep, string animation, float animationCycle, RenderMode renderMode, bool leftHanded) {
			var offset = (playerPosition - renderOrigin).ToVector3F();
			var transform = leftHanded ? _leftInHandMatrix : _inHandMatrix;
			transform = transform.Multiply(ref itemMatrix);
			transform = transform.Translate(offset);
			var worldMatrix = transform.Multiply(ref matrix);

			item.Configuration.InHandDrawable.Render(graphics, ref worldMatrix);

			var t = item as RodTool;
			if (t == null || !t.StateLogic.WasCast) {
				return;
			}

			var castLocation = t.StateLogic.CastLocation;
			var castTopOffset = t.StateLogic.CastTopOffset;

			var render = item.Configuration.ParamAnimator.Read("bobber", animation, animationCycle);
			// The bobber is drawn only while the animator's "bobber" value is at least 1.
			if (render < 1) {
				return;
			}

			var bobVelocity = item.Configuration.ParamAnimator.Read("bobVelocity", animation, animationCycle);
			var bobEase = item.Configuration.ParamAnimator.Read("bobEase", animation, animationCycle);

			if (_flipVelocity) {
				bobVelocity = -bobVelocity;
			}

			// `_bobOffset` moves back and forth between 0 and 1: at 0.95 with velocity 0.1 it is
			// clamped to 1.0 and the direction flips, so the next call subtracts.
			_bobOffset += bobVelocity;
			if (_bobOffset > 1.0) {
				_bobOffset = 1.0;
				_flipVelocity = !_flipVelocity;
			} else if (_bobOffset < 0.0) {
				_bobOffset = 0.0;
				_flipVelocity = !_flipVelocity;
			}

			// A negative `bobEase` picks a smooth dip of up to 0.1 below the tile top; otherwise a
			// bouncing dip of up to 0.2 is used.
			var topOffset = castTopOffset + (bobEase < 0 ? QuadTween(_bobOffset, 0, -0.1, 1) : BounceTween(_bobOffset, 0, -0.2, 1.0));
			var tileRenderOrigin = castLocation + new Vector3D(0, topOffset, 0) - renderOrigin;
			var tileMatrix = Matrix4F.CreateTranslationAndMultiply(tileRenderOrigin.ToVector3F(), ref matrix);

			_indicator.Render(graphics, ref tileMatrix);
			
			// Sound and particles are emitted only in normal render mode.
			if (renderMode != RenderMode.Normal) {
				return;
			}

			var soundPosition = castLocation + new Vector3D(0, castTopOffset, 0);
			var animatedEffectRender = item.Configuration.ParamAnimator.Read("bobSplash", animation, animationCycle);
			if (animatedEffectRender > 0) {
				if (!string.IsNullOrEmpty(_fishingComponent.ReelSoundGroup)) {
					_soundEmitter.Render(soundPosition, renderOrigin, renderMode);
					_soundEmitter.EmitOneOfExclusive(_fishingComponent.ReelSoundGroup);
				}
				if (!string.IsNullOrEmpty(_fishingComponent.ReelEffect)) {
					t.ParticleSource.Offset = soundPosition;
					t.ParticleSource.Render(renderTimestep, renderMode);
				}
			}
		}

		/// <summary>
		/// Eases from b to b+c over d, slow at both ends; with c=-0.1 and d=1, t=0.5 gives -0.05
		/// and t=1 gives -0.1.
		/// </summary>
		private static double QuadTween(double t, double b, double c, double d) {
			t = t / (d / 2);
			if (t < 1) {
				return c / 2 * t * t + b;
			}

			t--;
			return -c / 2 * (t * (t - 2) - 1) + b;
		}

		/// <summary>
		/// Bounces in over the first half and out over the second, from b at t=0 to b+c at t=d.
		/// </summary>
		private static double BounceTween(double t, double b, double c, double d) {
			if (t < d / 2) {
				return BounceTweenIn(t * 2, c, d) * 0.5 + b;
			}

			return BounceTweenOut(t * 2 - d, c, d) * 0.5 + c * .5 + b;
		}

		private static double BounceTweenIn(double t, double c, double d) {
			return c - BounceTweenOut(d - t, c, d);
		}

		/// <summary>
		/// Four parabola pieces that reach c exactly at t=d, where the last piece's term is
		/// 0.015625 + 0.984375.
		/// </summary>
		private static double BounceTweenOut(double t, double c, double d) {
			if ((t /= d) < (1 / 2.75)) {
				return c * (7.5625 * t * t);
			}

			if (t < (2 / 2.75)) {
				return c * (7.5625 * (t -= (1.5 / 2.75)) * t + .75);
			}

			if (t < (2.5 / 2.75)) {
				return c * (7.5625 * (t -= (2.25 / 2.75)) * t + .9375);
			}

			return c * (7.5625 * (t -= (2.625 / 2.75)) * t + .984375);
		}

		/// <summary>
		/// The disposal releases the sound emitter and the indicator drawable, which belong to this
		/// renderer.
		/// </summary>
		protected override void Dispose(bool disposing) {
			base.Dispose(disposing);
			if (disposing) {
				_soundEmitter.Dispose();
				_indicator.Dispose();
			}
		}
	}
}
