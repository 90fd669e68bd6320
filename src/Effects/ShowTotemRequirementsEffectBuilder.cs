/*
 * Shows the totem requirements overlay for the local player and keeps it in step with the player's
 * totem data while it stays open. Unlike the other overlay effects, it runs over several renders.
 * The first Normal render with no overlay open fills the overlay from the player's totem fields
 * and shows it. Later renders made while an overlay is open push an update whenever the player's
 * revision number changes. The next render that again finds no overlay open completes the effect.
 */
using Plukit.Base;
using Dornenor.Client;
using Dornenor.Logic;

namespace Dornenor.Effects
{
	public sealed class ShowTotemRequirementsEffectBuilder : IEffectBuilder
	{
		public void Dispose() {}
		public void Load() {}

		public static string KindCode()
		{
			return "dornenor.effect.ShowTotemRequirements";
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
			/// <summary>
			/// _setup records that the overlay has been filled and shown once. After that, a render
			/// that finds no overlay open is taken to mean the overlay has been closed.
			/// </summary>
			private bool _setup;
			/// <summary>
			/// Holds the revision last sent to the overlay; it is -1 until setup.
			/// </summary>
			private long _lastTotemRevision = -1;

			public EffectInstance(Timestep step, Entity entity, EntityPainter painter, EntityUniverseFacade facade, Blob data)
			{}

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
					if (ClientContext.PlayerFacade.IsLocalPlayer(entity))
					{
						// Finding no overlay open means one of two things: before setup it is the
						// chance to show the requirements, and after setup it means the overlay
						// has since been closed.
						if (!ClientContext.OverlayController.IsOpen())
						{
							if (!_setup)
							{
								ClientContext.OverlayController.TotemRequirements.Setup(entity.PlayerEntityLogic.TotemType,
								                                                        entity.PlayerEntityLogic.TotemId,
								                                                        entity.PlayerEntityLogic.TotemCatRequirements,
								                                                        entity.PlayerEntityLogic.TotemTileRequirements,
								                                                        entity.PlayerEntityLogic.TotemBuildingRequirements,
								                                                        entity.PlayerEntityLogic.TotemRoofRequirement,
								                                                        entity.PlayerEntityLogic.TotemPending,
								                                                        entity.PlayerEntityLogic.TotemNoOverlapRequirement,
								                                                        entity.PlayerEntityLogic.TotemAwayFromTown,
								                                                        entity.PlayerEntityLogic.TotemBreakable);
								ClientContext.OverlayController.TotemRequirements.Show();
								// The revision is stored right after Show, so no update is sent
								// until the player's revision changes again. For example, if the
								// overlay was shown at revision 4, nothing is resent until the
								// revision becomes 5.
								_lastTotemRevision = entity.PlayerEntityLogic.TotemReqsRevision;
								_setup = true;
							}
							else
							{
								_completed = true;
							}
						}
						else
						{
							// While an overlay is open, the full set of totem fields is resent
							// only when the revision differs from the last one sent. Unchanged
							// data therefore costs one comparison per render.
							if (_lastTotemRevision != entity.PlayerEntityLogic.TotemReqsRevision)
							{
								ClientContext.OverlayController.TotemRequirements.Update(entity.PlayerEntityLogic.TotemType,
								                                                         entity.PlayerEntityLogic.TotemId,
								                                                         entity.PlayerEntityLogic.TotemCatRequirements,
								                                                         entity.PlayerEntityLogic.TotemTileRequirements,
								                                                         entity.PlayerEntityLogic.TotemBuildingRequirements,
								                                                         entity.PlayerEntityLogic.TotemRoofRequirement,
								                                                         entity.PlayerEntityLogic.TotemPending,
								                                                         entity.PlayerEntityLogic.TotemNoOverlapRequirement,
								                                                         entity.PlayerEntityLogic.TotemAwayFromTown,
								                                                         entity.PlayerEntityLogic.TotemBreakable);
								_lastTotemRevision = entity.PlayerEntityLogic.TotemReqsRevision;
							}
						}
					}
				}
			}
		}
	}
}
