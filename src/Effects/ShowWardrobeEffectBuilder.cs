/*
 * Opens the wardrobe overlay once for the local player. The trigger carries only the kind code,
 * and the instance ignores its construction inputs. On the first Normal render it marks itself
 * completed, then shows the wardrobe only if the entity is the local player and no overlay is
 * open.
 */
using Plukit.Base;
using Dornenor.Client;
using Dornenor.Logic;

namespace Dornenor.Effects
{
	public sealed class ShowWardrobeEffectBuilder : IEffectBuilder
	{
		public void Dispose() {}
		public void Load() {}

		public static string KindCode()
		{
			return "dornenor.effect.ShowWardrobe";
		}
		
		public string Kind()
		{
			return KindCode();
		}

		public static EffectTrigger BuildTrigger()
		{
			return new EffectTrigger(KindCode());
		}

		public IEffect Instance(Timestep step, Entity entity, EntityPainter painter, EntityUniverseFacade facade, Blob data, EffectDefinition definition, EffectMode mode)
		{
			return new EffectInstance(step, entity, painter, facade, data);
		}

		public sealed class EffectInstance : IEffect
		{
			private bool _completed;

			public EffectInstance(Timestep step, Entity entity, EntityPainter painter, EntityUniverseFacade facade, Blob data)
			{
			}

			public void Dispose()
			{}

			public void Pause()
			{}

			public void Resume()
			{}

			public void Stop()
			{}

			public bool Completed()
			{
				return _completed;
			}

			public void Render(Entity entity, EntityPainter painter, Timestep renderTimestep, Draw.DeviceContext graphics, ref Plukit.Base.Matrix4F matrix, Vector3D renderOrigin, Vector3D position, Rendering.RenderMode renderMode)
			{
				// Once the effect is completed every render returns here, so the wardrobe is shown
				// at most once per effect instance, even when it was blocked by another overlay.
				if (_completed) return;
				if (renderMode == Rendering.RenderMode.Normal)
				{
					_completed  = true;
					if (ClientContext.PlayerFacade.IsLocalPlayer(entity))
					{
						if (!ClientContext.OverlayController.IsOpen()) ClientContext.OverlayController.Wardrobe.Show();
					}
				}
			}
		}
	}
}
