/*
 * Shows the player one notification about the state of the plant tile they are looking at, then
 * ends the action at once. The notification depends on whether the tile is withered, wilted or
 * growing, on whether the plant lives in the current season, and on the growth fraction. Nothing
 * is shown unless there is player logic, a targeted tile that can be read, and a plant
 * configuration for that tile.
 */
using Plukit.Base;
using Dornenor.Farming;
using Dornenor.Items;
using Dornenor.Logic;
using Dornenor.Notifications;
using Dornenor.Player;

namespace Dornenor.EntityActions {

	public sealed class CheckPlantGrowthStageAction : EntityActionDriver {
		public static string KindCode() {
			return "dornenor.entityAction.CheckPlantGrowthStage";
		}

		public override string Kind() {
			return KindCode();
		}

		public override void Start(Entity entity, EntityUniverseFacade facade) {
			Vector3I tile;
			Tiles.Tile tileBase;
			Vector3I hitTileLocation;
			PlantConfiguration  plantConfiguration;
			PlayerEntityLogic playerLogic = entity.PlayerEntityLogic;
			// Each condition runs only if the previous one succeeded. A non-player entity or an
			// unknown tile skips straight to ending the action.
			if (playerLogic != null && playerLogic.LookingAtTile(out hitTileLocation, out tile) && facade.FindReadCompoundTileCore(hitTileLocation, TileAccessFlags.None, ChunkFetchKind.PlayerAction, EntityId.NullEntityId, out tile, out tileBase) && GameContext.PlantDatabase.TryGetByTile(tileBase, out plantConfiguration)) {
				Notification notification;
				Season season = SeasonHelper.FromInt(facade.DayNightCycle().GetSeason());
				bool livesInSeason = plantConfiguration.LivesInSeason(season);
				
				// A withered tile is checked before a wilted one. The season note is given for
				// withered plants only when the plant does not live in the current season.
				if (plantConfiguration.IsWitheredTile(tileBase)) {
					if (livesInSeason) {
						notification = GameContext.NotificationDatabase.CreateNotificationFromCode("dornenor.notifications.checkPlantGrowth.withered", entity.Step, NotificationParams.EmptyParams, false);
					} else {
						notification = GameContext.NotificationDatabase.CreateNotificationFromCode("dornenor.notifications.checkPlantGrowth.witheredSeason", entity.Step, NotificationParams.CreateFromTranslation(SeasonHelper.GetCode(season)), false);
					}
				} else if (plantConfiguration.IsWiltedTile(tileBase)) {
					notification = GameContext.NotificationDatabase.CreateNotificationFromCode("dornenor.notifications.checkPlantGrowth.wilted", entity.Step, NotificationParams.EmptyParams, false);
				} else {
					if (!livesInSeason) {
						notification = GameContext.NotificationDatabase.CreateNotificationFromCode("dornenor.notifications.checkPlantGrowth.season", entity.Step, NotificationParams.CreateFromTranslation(SeasonHelper.GetCode(season)), false);
					} else {
                        string percentageHintCode;
						float percentage = plantConfiguration.GetGrowthPercentage(tileBase, plantConfiguration);
                        // Thresholds on the growth fraction work as follows: 0.05 reports a seed,
                        // 0.5 reports growing, and 1.0 or more reports fruited.
                        if (percentage < 0.1f)
                            percentageHintCode = "hintText.checkPlantGrowth.seed";
                        else if (percentage < 1f)
                            percentageHintCode = "hintText.checkPlantGrowth.growing";
                        else
                            percentageHintCode = "hintText.checkPlantGrowth.fruited";

                        notification = GameContext.NotificationDatabase.CreateNotificationFromCode("dornenor.notifications.checkPlantGrowth", entity.Step, NotificationParams.CreateFromTranslation(percentageHintCode), false);
					}
				}
				playerLogic.ShowNotification(notification);
			}

			// Runs on every path, so the check never continues into another state.
			entity.Logic.ActionFacade.NoNextAction();
		}
	}
}
