/*
 * Draws a villager on the client by giving the shared character renderer its logic's animation,
 * design and name, plus the outfit from its inventory. Each client update records the physics
 * state into a position history. Each render update refreshes the name tag and stores any heading
 * the logic chooses on the client side. When historical data is read back, that stored heading
 * replaces the one recorded in the history.
 */
using Plukit.Base;
using Dornenor.Client;
using Dornenor.Core;
using Dornenor.Logic;
using Dornenor.Player;
using Dornenor.Rendering;

namespace Dornenor.Behavior.Entities {
	public sealed class VillagerEntityPainter : CharacterPainter {
		/// <summary>
		/// Heading the logic chose client-side during the latest render update, or null if it
		/// supplied none; when set, it takes priority over the recorded heading.
		/// </summary>
		Heading? _headingOverride;
		readonly EntityPositionHistory _history = new EntityPositionHistory();

		protected override CharacterAnimationParameters GetAnimationParameters(Entity entity) {
			return entity.VillagerEntityLogic.GetAnimationParameters();
		}

		public override void ClientUpdate(Timestep timestep, Entity entity, AvatarController avatarController, EntityUniverseFacade facade) {
			// Records each physics snapshot with its timestep and revision so that
			// ReadHistoricalData can later sample a past state.
			_history.UpdatePosition(timestep, entity.Physics.LatestUpdateTimestep, entity.Physics.Position, entity.Physics.Velocity, entity.Logic.Heading(), entity.Physics.StandingPosition, entity.Physics.Revision);
		}
		
		public override void RenderUpdate(Timestep timestep, Entity entity, AvatarController avatarController, EntityUniverseFacade facade, int updateSteps) {
			base.RenderUpdate(timestep, entity, avatarController, facade, updateSteps);
			
			if(_nameTag != null) {
				if(entity.VillagerEntityLogic.CompleteCurrentLine) {
					_nameTag.SetSayComplete();
				}
			}
			
			Heading newHeading;
			// This is recomputed on every render update, so an override lapses as soon as the
			// logic stops supplying a heading.
			var hasIt = entity.Logic.DetermineClientSideHeading(facade, out newHeading);

			if(hasIt) {
				_headingOverride = newHeading;
			} else {
				_headingOverride = null;
			}
			
			if (_nameTag != null && entity.VillagerEntityLogic.RequiresNameTagUpdate())
			{
				_nameTag.UpdateDisplayName(DisplayName(entity));
			}
		}
		
		protected override void SetupNameTag(Entity entity, Vector3D renderPosition, Vector3D screenOffset) {
			// The icon stays empty unless reputation data exists, and it is passed to the tag only
			// for villagers that accept gifts.
			var reputationIcon = "";
			if (ClientContext.PlayerFacade.Reputation != null)
			{
				reputationIcon = ClientContext.PlayerFacade.Reputation.GetReputationIcon(entity.VillagerEntityLogic.DisplayName());
			}
			if (entity.VillagerEntityLogic.AcceptsGiftsClient())
				_nameTag.Setup(renderPosition, screenOffset, DisplayName(entity),entity.Logic.IsLocallyControlled, false, !entity.VillagerEntityLogic.HideFromMap, false, "", reputationIcon);
			else
				_nameTag.Setup(renderPosition, screenOffset, DisplayName(entity), entity.Logic.IsLocallyControlled, false, !entity.VillagerEntityLogic.HideFromMap, false, "", "");
		}

		public override void ClientPostUpdate(Timestep timestep, Entity entity, AvatarController avatarController, EntityUniverseFacade facade) {
		}

		protected override void ReadHistoricalData(Entity entity, AvatarController avatarController, Timestep step, out Vector3D position, out Vector3D velocity, out Heading heading, out Vector3I? standing, out bool camera) {
			// Samples the history at the value the server lag estimator returns for this step, not
			// at the latest recorded state.
			_history.ReadHistoricalData(ClientContext.ServerLagEstimator.Sample(step), out position, out velocity, out heading, out standing);

			if(_headingOverride != null) {
				heading = _headingOverride.Value;
			}

			camera = false;
		}

		protected override string DisplayName(Entity entity) {
			return ClientContext.LanguageDatabase.GetTranslationString(entity.VillagerEntityLogic.DisplayName());
		}

		protected override CharacterDesign CharacterDesign(Entity entity) {
			return entity.VillagerEntityLogic.CharacterDesign();
		}

		protected override CharacterOutfit CharacterOutfit(Entity entity) {
			return entity.Inventory.GetOutfit();
		}
	}
}
