/*
 * Opens the renamer overlay for the local player. The overlay receives the target entity's id, its
 * current name and whether it is a player, all read from the data blob the trigger carries.
 * BuildTrigger wraps a caller-supplied blob with this kind code. The instance acts once, on its
 * first Normal render, and completes then. It shows the overlay only for the local player and only
 * when no other overlay is open.
 */
using Plukit.Base;
using Dornenor.Client;
using Dornenor.Logic;

namespace Dornenor.Effects
{
	public sealed class ShowRenamerEffectBuilder : IEffectBuilder
	{
		public void Dispose() {}
		public void Load() {}

		public static string KindCode()
		{
			return "dornenor.effect.ShowRenamer";
		}
		
		public string Kind()
		{
			return KindCode();
		}

		public static EffectTrigger BuildTrigger(Blob data)
		{
			return new EffectTrigger(KindCode(), data);
		}

		public IEffect Instance(Timestep step, Entity entity, EntityPainter painter, EntityUniverseFacade facade, Blob data, EffectDefinition definition, EffectMode mode)
		{
			return new EffectInstance(step, entity, painter, facade, data);
		}

		public sealed class EffectInstance : IEffect
		{
			private bool _completed;
			private readonly string currentName;
			private readonly EntityId currentId;
			private readonly bool player;

			public EffectInstance(Timestep step, Entity entity, EntityPainter painter, EntityUniverseFacade facade, Blob data)
			{
				// The id is stored as a long in the blob and cast to EntityId. "player" defaults
				// to false when the key is absent.
				currentId = (EntityId)data.GetLong("id");
				currentName = data.GetString("currentName");
				player = data.GetBool("player", false);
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
					// Completion is set before the checks, so if another overlay is open the
					// rename request is dropped rather than retried on a later render.
					_completed  = true;
					if (ClientContext.PlayerFacade.IsLocalPlayer(entity))
					{
						if (!ClientContext.OverlayController.IsOpen()) ClientContext.OverlayController.RenamerController.Show(currentId, currentName, player);
					}
				}
			}
		}
	}
}
