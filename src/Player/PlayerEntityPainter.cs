using Plukit.Base;
using Dornenor.Client;
using Dornenor.Core;
using Dornenor.Logic;
using Dornenor.Rendering;

namespace Dornenor.Player
{
	/// <summary>
	/// Draws a player entity. The local player is drawn where the avatar controller predicts it,
	/// other players from their recorded positions, read back by the estimated server lag.
	/// </summary>
	public sealed class PlayerEntityPainter : CharacterPainter
	{
		private readonly EntityPositionHistory _history = new EntityPositionHistory();

		protected override CharacterAnimationParameters GetAnimationParameters(Entity entity)
		{
			return entity.PlayerEntityLogic.GetAnimationParameters();
		}

		public override void ClientUpdate(Timestep timestep, Entity entity, AvatarController avatarController, EntityUniverseFacade facade)
		{
			_history.UpdatePosition(timestep, entity.Physics.LatestUpdateTimestep, entity.Physics.Position, entity.Physics.Velocity, entity.Logic.Heading(), entity.Physics.StandingPosition, entity.Physics.Revision);
		}

		public override void ClientPostUpdate(Timestep timestep, Entity entity, AvatarController avatarController, EntityUniverseFacade facade)
		{
		}

		protected override void ReadHistoricalData(Entity entity, AvatarController avatarController, Timestep step, out Vector3D position, out Vector3D velocity, out Heading heading, out Vector3I? standing, out bool camera)
		{
			if (entity.Logic.IsLocallyControlled)
				avatarController.ReadHistoricalData(step, out position, out velocity, out heading, out standing);
			else
				_history.ReadHistoricalData(ClientContext.ServerLagEstimator.Sample(step), out position, out velocity, out heading, out standing);

			// While a cinematic camera plays, the player is the camera and its body is not drawn.
			Vector3D cameraPosition;
			Heading cameraHeading;
			float fieldOfView;
			camera = entity.PlayerEntityLogic.ReadCamera(step, out cameraPosition, out cameraHeading, out fieldOfView);
		}

		protected override string DisplayName(Entity entity)
		{
			return entity.PlayerEntityLogic.DisplayName();
		}

		protected override CharacterDesign CharacterDesign(Entity entity)
		{
			return entity.PlayerEntityLogic.CharacterDesign();
		}

		protected override CharacterOutfit CharacterOutfit(Entity entity)
		{
			return entity.Inventory.GetOutfit();
		}
	}
}
