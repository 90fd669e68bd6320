/*
 * Opens the face extruder settings overlay for the local player with the destructive and
 * allow-gaps flags from the trigger's blob. The flags are read once in the instance constructor.
 * They are passed to the overlay on the first normal render pass, after which the instance reports
 * completed.
 */
using Plukit.Base;
using Dornenor.Draw;
using Dornenor.Logic;
using Dornenor.Rendering;

namespace Dornenor.Effects {
	public sealed class ShowFaceExtruderSettingsEffectBuilder : IEffectBuilder {
		
		public void Dispose() {
		}
		
		public void Load() {
		}
		
		public string Kind() {
			return KindCode();
		}
		
		public IEffect Instance(Timestep step, Entity entity, EntityPainter painter, EntityUniverseFacade facade, Blob data, EffectDefinition definition, EffectMode mode) {
			return new ShowFaceExtruderSettingsEffectBuilder.EffectInstance(step, entity, painter, facade, data);
		}
		
		public static string KindCode() {
			return "dornenor.effect.ShowFaceExtruderSettings";
		}
		
		public static EffectTrigger BuildTrigger(Blob data) {
			return new EffectTrigger(KindCode(), data);
		}
		
		
		public sealed class EffectInstance : IEffect {
			
			private bool _completed;
			private bool destructive;
			private bool allowGaps;
			
			public EffectInstance(Timestep step, Entity entity, EntityPainter painter, EntityUniverseFacade facade, Blob data) {
				// Keys are "destructive" and "allowgaps" (all lower case), each defaulting to
				// false when absent, so the blob given to BuildTrigger must use exactly these
				// names.
				destructive = data.GetBool("destructive", false);
				allowGaps = data.GetBool("allowgaps", false);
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
				// Completion precedes the checks below, so the overlay opens at most once per
				// trigger and never for another player's entity.
				_completed = true;
				if(!ClientContext.PlayerFacade.IsLocalPlayer(entity)) {
					return;
				}
				if(!ClientContext.OverlayController.IsOpen()) {
					ClientContext.OverlayController.FaceExtruderSettings.Show(destructive, allowGaps);
				}
			}
		}
	}
}
