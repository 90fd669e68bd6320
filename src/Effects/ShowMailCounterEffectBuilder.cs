/*
 * Opens the mail counter overlay for the local player and hands it the whole blob from the
 * trigger. The instance stores that blob without reading it, so its layout is defined only by
 * MailCounterController.Show. The instance acts once, on its first normal render pass, and is
 * completed from then on.
 */
using Plukit.Base;
using Dornenor.Draw;
using Dornenor.Logic;
using Dornenor.Rendering;

namespace Dornenor.Effects {
	public sealed class ShowMailCounterEffectBuilder : IEffectBuilder {
		
		public void Dispose() {
		}
		
		public void Load() {
		}
		
		public string Kind() {
			return KindCode();
		}
		
		public IEffect Instance(Timestep step, Entity entity, EntityPainter painter, EntityUniverseFacade facade, Blob data, EffectDefinition definition, EffectMode mode) {
			return new ShowMailCounterEffectBuilder.EffectInstance(step, entity, painter, facade, data);
		}
		
		public static string KindCode() {
			return "dornenor.effect.ShowMailCounter";
		}
		
		public static EffectTrigger BuildTrigger(Blob data) {
			return new EffectTrigger(KindCode(), data);
		}
		
		
		public sealed class EffectInstance : IEffect {
			
			private bool _completed;
			private readonly Blob _data;
			
			public EffectInstance(Timestep step, Entity entity, EntityPainter painter, EntityUniverseFacade facade, Blob data) {
				// Kept by reference and forwarded unchanged when the overlay opens.
				_data = data;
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
				// Set first so the effect completes on this pass whatever the outcome of the two
				// checks below; if another overlay is open, the mail counter is not shown later.
				_completed = true;
				if(!ClientContext.PlayerFacade.IsLocalPlayer(entity)) {
					return;
				}
				if(!ClientContext.OverlayController.IsOpen()) {
					ClientContext.OverlayController.MailCounterController.Show(_data);
				}
			}
		}
	}
}
