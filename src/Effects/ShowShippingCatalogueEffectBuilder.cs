/*
 * Shows the shipping catalogue overlay once for the local player. The trigger carries only the
 * kind code, and the instance keeps no data. Its first Normal render marks it completed, then
 * opens the catalogue if the entity is the local player and no overlay is already open.
 */
using Plukit.Base;
using Dornenor.Client;
using Dornenor.Logic;

namespace Dornenor.Effects
{
	public sealed class ShowShippingCatalogueEffectBuilder : IEffectBuilder
	{
		public void Dispose() {}
		public void Load() {}

		public static string KindCode()
		{
			return "dornenor.effect.ShowShippingCatalogue";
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

			public bool Completed()
			{
				return _completed;
			}

			public void Pause()
			{}

			public void Resume()
			{}

			public void Stop()
			{}

			public void Render(Entity entity, EntityPainter painter, Timestep renderTimestep, Draw.DeviceContext graphics,
			                   ref Plukit.Base.Matrix4F matrix, Vector3D renderOrigin, Vector3D position, Rendering.RenderMode renderMode)
			{
				if (_completed) return;
				if (renderMode == Rendering.RenderMode.Normal)
				{
					// Because completion comes first, a blocked or non-local render ends the
					// effect without showing anything, and every later render returns at once
					// through the check above.
					_completed  = true;
					if (ClientContext.PlayerFacade.IsLocalPlayer(entity))
					{
						if (!ClientContext.OverlayController.IsOpen()) ClientContext.OverlayController.ShippingCatalogue.Show();
					}
				}
			}
		}
	}
}
