/*
 * Opens the character creator overlay for the local player when triggered. BuildTrigger makes a
 * trigger that carries only this kind code. The instance ignores its construction inputs and acts
 * on its first Normal render, completing then whether or not anything was shown. The overlay opens
 * only if the entity is the local player and no overlay is already open.
 */
using Plukit.Base;
using Dornenor.Client;
using Dornenor.Logic;

namespace Dornenor.Effects
{
	public sealed class ShowCharacterCreatorEffectBuilder : IEffectBuilder
	{
		public void Dispose() {}
		public void Load() {}

		public static string KindCode()
		{
			return "dornenor.effect.ShowCharacterCreator";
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
				if (_completed) return;
				if (renderMode == Rendering.RenderMode.Normal)
				{
					// Completion is set before the checks, so a render for another player's
					// entity, or one made while an overlay is open, ends the effect without a
					// retry.
					_completed  = true;
					if (ClientContext.PlayerFacade.IsLocalPlayer(entity))
					{
						if (!ClientContext.OverlayController.IsOpen()) ClientContext.OverlayController.CharacterCreator.Show(false);
					}
				}
			}
		}
	}
}
