/*
 * Opens the mini-game overlay on the local client when this effect fires. The builder hands out
 * one EffectInstance per trigger. That instance acts during its first normal render pass and then
 * reports itself completed, so the overlay opens at most once per trigger.
 */
using Plukit.Base;
using Dornenor.Draw;
using Dornenor.Logic;
using Dornenor.Rendering;

namespace Dornenor.Effects {
	public sealed class PlayGameEffectBuilder : IEffectBuilder {
		
		public void Dispose() {
		}
		
		public void Load() {
		}
		
		public string Kind() {
			return KindCode();
		}
		
		/// <summary>
		/// Ignores definition and mode; the instance never reads the data blob either.
		/// </summary>
		public IEffect Instance(Timestep step, Entity entity, EntityPainter painter, EntityUniverseFacade facade, Blob data, EffectDefinition definition, EffectMode mode) {
			return new PlayGameEffectBuilder.EffectInstance(step, entity, painter, facade, data);
		}
		
		public static string KindCode() {
			return "dornenor.effect.PlayGame";
		}
		
		public static EffectTrigger BuildTrigger() {
			return new EffectTrigger(KindCode());
		}
		
		
		public sealed class EffectInstance : IEffect {
			
			private bool _completed;
			
			public EffectInstance(Timestep step, Entity entity, EntityPainter painter, EntityUniverseFacade facade, Blob data) {
			}
			
			public void Dispose() {
			}
			
			public bool Completed() {
				return _completed;
			}
			
			public void Pause() {
			}
			
			public void Resume() {
			}
			
			public void Stop() {
			}
			
			public void Render(Entity entity, EntityPainter painter, Timestep renderTimestep, DeviceContext graphics, ref Matrix4F matrix, Vector3D renderOrigin, Vector3D position, RenderMode renderMode) {
				if(_completed) {
					return;
				}
				if(renderMode != RenderMode.Normal) {
					return;
				}
				// Marked completed before the player and overlay checks. A trigger on another
				// player's entity, or one arriving while an overlay is already open, is dropped
				// rather than retried next frame.
				_completed = true;
				if(!ClientContext.PlayerFacade.IsLocalPlayer(entity)) {
					return;
				}
				if(!ClientContext.OverlayController.IsOpen()) {
					ClientContext.OverlayController.MiniGameController.Show();
				}
			}
		}
	}
}
