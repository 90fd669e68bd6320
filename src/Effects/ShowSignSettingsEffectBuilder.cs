/*
 * Opens the sign settings overlay for the local player, handing it the blob given to BuildTrigger.
 * The instance stores the blob unread and passes it on during the first normal render pass. It
 * then reports completed, so the overlay opens at most once per trigger.
 */
using Plukit.Base;
using Dornenor.Draw;
using Dornenor.Logic;
using Dornenor.Rendering;

namespace Dornenor.Effects {
	public sealed class ShowSignSettingsEffectBuilder : IEffectBuilder {
		
		public void Dispose() {
		}
		
		public void Load() {
		}
		
		public string Kind() {
			return KindCode();
		}
		
		public IEffect Instance(Timestep step, Entity entity, EntityPainter painter, EntityUniverseFacade facade, Blob data, EffectDefinition definition, EffectMode mode) {
			return new ShowSignSettingsEffectBuilder.EffectInstance(step, entity, painter, facade, data);
		}
		
		public static string KindCode() {
			return "dornenor.effect.ShowSignSettings";
		}
		
		public static EffectTrigger BuildTrigger(Blob data) {
			return new EffectTrigger(KindCode(), data);
		}
		
		
		public sealed class EffectInstance : IEffect {
			
			/// <summary>
			/// Sign data as received from the trigger; only SignSettingsController.Show interprets
			/// it.
			/// </summary>
			private Blob _signData;
			private bool _completed;
			
			public EffectInstance(Timestep step, Entity entity, EntityPainter painter, EntityUniverseFacade facade, Blob data) {
				_signData = data;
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
				// The effect is finished from here even when it shows nothing: another player's
				// entity or an already open overlay both end it silently.
				_completed = true;
				if(!ClientContext.PlayerFacade.IsLocalPlayer(entity)) {
					return;
				}
				if(!ClientContext.OverlayController.IsOpen()) {
					ClientContext.OverlayController.SignSettingsController.Show(_signData);
				}
			}
		}
	}
}
