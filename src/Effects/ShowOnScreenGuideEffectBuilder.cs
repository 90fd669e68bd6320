/*
 * Shows the on-screen guide overlay for the local player, passing it the blob supplied to
 * BuildTrigger. The builder forwards the blob to the instance, which stores it without reading any
 * key. The first normal render pass hands it to OnScreenGuideController.Show and completes the
 * effect.
 */
using Plukit.Base;
using Dornenor.Draw;
using Dornenor.Logic;
using Dornenor.Rendering;

namespace Dornenor.Effects {
	public sealed class ShowOnScreenGuideEffectBuilder : IEffectBuilder {
		
		public void Dispose() {
		}
		
		public void Load() {
		}
		
		public string Kind() {
			return KindCode();
		}
		
		public IEffect Instance(Timestep step, Entity entity, EntityPainter painter, EntityUniverseFacade facade, Blob data, EffectDefinition definition, EffectMode mode) {
			return new ShowOnScreenGuideEffectBuilder.EffectInstance(step, entity, painter, facade, data);
		}
		
		public static string KindCode() {
			return "dornenor.effect.ShowOnScreenGuide";
		}
		
		public static EffectTrigger BuildTrigger(Blob data) {
			return new EffectTrigger(KindCode(), data);
		}
		
		
		public sealed class EffectInstance : IEffect {
			
			private bool _completed;
			private readonly Blob _data;
			
			public EffectInstance(Timestep step, Entity entity, EntityPainter painter, EntityUniverseFacade facade, Blob data) {
				// No keys are read here; any interpretation of the blob is left to the controller.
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
				// Non-normal passes return early without completing, leaving the effect to act on
				// a later normal pass.
				if(renderMode != RenderMode.Normal) {
					return;
				}
				// Done before the checks, so if another overlay is open the guide is not queued
				// for later.
				_completed = true;
				if(!ClientContext.PlayerFacade.IsLocalPlayer(entity)) {
					return;
				}
				if(!ClientContext.OverlayController.IsOpen()) {
					ClientContext.OverlayController.OnScreenGuideController.Show(_data);
				}
			}
		}
	}
}
