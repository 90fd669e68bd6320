/*
 * Opens the sphere placer settings overlay for the local player, seeded with destructive, hollow
 * and radius values from the trigger's blob. The constructor reads the three values once. The
 * first normal render pass passes them to the overlay and marks the instance completed.
 */
using Plukit.Base;
using Dornenor.Draw;
using Dornenor.Logic;
using Dornenor.Rendering;

namespace Dornenor.Effects {
	public sealed class ShowSpherePlacerSettingsEffectBuilder : IEffectBuilder {
		
		public void Dispose() {
		}
		
		public void Load() {
		}
		
		public string Kind() {
			return KindCode();
		}
		
		public IEffect Instance(Timestep step, Entity entity, EntityPainter painter, EntityUniverseFacade facade, Blob data, EffectDefinition definition, EffectMode mode) {
			return new ShowSpherePlacerSettingsEffectBuilder.EffectInstance(step, entity, painter, facade, data);
		}
		
		public static string KindCode() {
			return "dornenor.effect.ShowSpherePlacerSettings";
		}
		
		public static EffectTrigger BuildTrigger(Blob data) {
			return new EffectTrigger(KindCode(), data);
		}
		
		
		public sealed class EffectInstance : IEffect {
			
			private bool _completed;
			private bool destructive;
			private bool hollow;
			private long radius;
			
			public EffectInstance(Timestep step, Entity entity, EntityPainter painter, EntityUniverseFacade facade, Blob data) {
				// Absent keys fall back to false for both flags and 3 for the radius, so an empty
				// blob opens the dialog non-destructive, non-hollow, radius 3. The radius is not
				// range-checked here; zero or a negative value reaches the overlay as given.
				destructive = data.GetBool("destructive", false);
				hollow = data.GetBool("hollow", false);
				radius = data.GetLong("radius", 3L);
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
				// Completed before the checks, so the request is not retried if the overlay is
				// busy.
				_completed = true;
				if(!ClientContext.PlayerFacade.IsLocalPlayer(entity)) {
					return;
				}
				if(!ClientContext.OverlayController.IsOpen()) {
					ClientContext.OverlayController.SpherePlacerSettings.Show(destructive, hollow, radius);
				}
			}
		}
	}
}
