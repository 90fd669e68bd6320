/*
 * Opens the guides menu overlay when this effect fires on the local player's entity. The instance
 * keeps no state beyond a completion flag: it acts on the first normal render pass and is
 * completed from then on.
 */
using Plukit.Base;
using Dornenor.Draw;
using Dornenor.Logic;
using Dornenor.Rendering;

namespace Dornenor.Effects {
	public sealed class ShowGuidesMenuEffectBuilder : IEffectBuilder {
		
		public void Dispose() {
		}
		
		public void Load() {
		}
		
		public string Kind() {
			return KindCode();
		}
		
		public IEffect Instance(Timestep step, Entity entity, EntityPainter painter, EntityUniverseFacade facade, Blob data, EffectDefinition definition, EffectMode mode) {
			return new ShowGuidesMenuEffectBuilder.EffectInstance(step, entity, painter, facade, data);
		}
		
		public static string KindCode() {
			return "dornenor.effect.ShowGuidesMenu";
		}
		
		/// <summary>
		/// No blob is attached, unlike the settings effects whose BuildTrigger takes one.
		/// </summary>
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
				// Flagged completed even if nothing is shown, so a busy overlay or a remote entity
				// simply ends the effect.
				_completed = true;
				if(!ClientContext.PlayerFacade.IsLocalPlayer(entity)) {
					return;
				}
				if(!ClientContext.OverlayController.IsOpen()) {
					// Reached only when no overlay is open; an open one is left as it is.
					ClientContext.OverlayController.GuidesMenuController.Show();
				}
			}
		}
	}
}
