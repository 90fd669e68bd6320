/*
 * Held tool that shows a notification describing whatever the player is looking at. Control queues
 * the inspect entity action while main is held, and Inspect does the work. It checks a looked-at
 * entity first (villager, merchant, farm animal, dropped item, player) and otherwise a looked-at
 * solid tile. _displayCode and _displayStep throttle repeats: while the same target is inspected
 * within the notification display time, Inspect returns true without creating a new notification.
 * Items and tiles are shown as item notifications and are also registered with the village unlock
 * database when a village director exists.
 */
using Plukit.Base;
using Dornenor.Behavior.Entities;
using Dornenor.Client;
using Dornenor.Core;
using Dornenor.Logic;
using Dornenor.Notifications;
using Dornenor.Tiles;

namespace Dornenor.Items {
	internal sealed class InspectionTool : Item {
		readonly private InspectionToolBuilder _builder;
		/// <summary>
		/// Name or code of the last shown target, compared against the next target to suppress
		/// duplicate notifications.
		/// </summary>
		private string _displayCode;
		/// <summary>
		/// Step at which the last notification was shown; starts as Timestep.Null.
		/// </summary>
		private Timestep _displayStep = Timestep.Null;

		public InspectionTool(InspectionToolBuilder builder, ItemConfiguration config, Blob blob) :
			base(InspectionToolBuilder.KindCode) {
			_builder = builder;
			Restore(config, blob);
		}

		public override void Update(Entity entity, Timestep step, EntityUniverseFacade entityUniverseFacade) {
		}

		public override void Control(Entity entity, EntityUniverseFacade facade, ControlState main, ControlState alt) {
			if (main.Down) {
				entity.Logic.ActionFacade.NextAction(EntityActions.InspectEntityAction.KindCode());
			}
		}

		public bool Inspect(Entity entity, EntityUniverseFacade facade) {
			// The window is the display time scaled by 1000. For example, a display time of 3
			// expires 3000 step units after _displayStep.
			bool displayExpire = entity.Step > _displayStep + (long)(Constants.DefaultNotificationDisplayTime * 1000);
			Vector3I tileLocation, adjacentLocation;
			EntityId lookedAtEntity;
			Notification notification = null;

			if (entity.Logic.ItemFacade.LookingAtEntity(out lookedAtEntity)) {
				Entity lookedAtEnt;
				if (!facade.TryGetEntity(lookedAtEntity, out lookedAtEnt)) {
					// The entity is no longer in the facade, so nothing is shown and the method
					// returns false.
					return false;
				}

				var villager = lookedAtEnt.Logic as VillagerEntityLogic;
				var merchant = lookedAtEnt.Logic as MerchantEntityLogic;

				if (villager != null) {
					// Same target inside the window: report success but show nothing and leave
					// _displayStep unchanged, so repeated inspection does not extend the window.
					if (!displayExpire && villager.DisplayName() == _displayCode) {
						return true;
					}
					_displayCode = villager.DisplayName();
					// The notification names only the fixed string "Villager"; the display name
					// serves only as the duplicate key.
					notification = GameContext.NotificationDatabase.CreateNotificationFromCode(
						"dornenor.notifications.inspectedEntity",
						entity.Step,
						NotificationParams.CreateFromString("Villager"),
						false);
				} else if (merchant != null) {
					if (!displayExpire && merchant.DisplayName() == _displayCode) {
						return true;
					}
					_displayCode = merchant.DisplayName();
					notification = GameContext.NotificationDatabase.CreateNotificationFromCode(
						"dornenor.notifications.inspectedEntity",
						entity.Step,
						NotificationParams.CreateFromString("Murmur"),
						false);
				} else if (lookedAtEnt.FarmAnimalEntityLogic != null) {
					if (!displayExpire && lookedAtEnt.FarmAnimalEntityLogic.Specification.Code == _displayCode) {
						return true;
					}
					_displayCode = lookedAtEnt.FarmAnimalEntityLogic.Specification.Code;
					notification = GameContext.NotificationDatabase.CreateNotificationFromCode(
						"dornenor.notifications.inspectedEntity",
						entity.Step,
						NotificationParams.CreateFromTranslation(lookedAtEnt.FarmAnimalEntityLogic.Specification.Code),
						false);
				} else if (lookedAtEnt.ItemEntityLogic != null) {
					// Dropped items are keyed by configuration code, so separate stacks of the
					// same item count as the same target.
					if (!displayExpire && lookedAtEnt.ItemEntityLogic.Stack.Item.Configuration.Code == _displayCode) {
						return true;
					}
					_displayCode = lookedAtEnt.ItemEntityLogic.Stack.Item.Configuration.Code;

					var itemBlob = BlobAllocator.Blob(true);
					itemBlob.SetString("code", "dornenor.notifications.inspectedItem");
					// A one-item copy is stored, so the notification blob describes a single item
					// rather than the whole stack.
					var copy = new ItemStack(lookedAtEnt.ItemEntityLogic.Stack.Item, 1);
					copy.Store(itemBlob.FetchBlob("item"));

					notification = GameContext.NotificationDatabase.CreateNotification(itemBlob,
						entity.Step,
						NotificationParams.EmptyParams,
						true);

					// Freed once CreateNotification has returned.
					Blob.Deallocate(ref itemBlob);

					// Registration happens only when a village director exists.
					if (ServerContext.VillageDirector != null) {
						ServerContext.VillageDirector.Village.UnlockDatabase.RegisterNewItem(
							lookedAtEnt.ItemEntityLogic.Stack.Item,
							Dornenor.Behavior.Unlocks.ShippingUnlockNotificationShow.Show);
					}
				} else if (lookedAtEnt.PlayerEntityLogic != null) {
					if (!displayExpire && lookedAtEnt.PlayerEntityLogic.DisplayName() == _displayCode) {
						return true;
					}
					_displayCode = lookedAtEnt.PlayerEntityLogic.DisplayName();
					notification = GameContext.NotificationDatabase.CreateNotificationFromCode(
						"dornenor.notifications.inspectedEntity",
						entity.Step,
						NotificationParams.CreateFromString(lookedAtEnt.PlayerEntityLogic.DisplayName()),
						false);
				}
			} else if (entity.Logic.ItemFacade.LookingAtTile(out tileLocation, out adjacentLocation)) {
				Tile lookedAtTileTile;
				Vector3I originLocationTile;

				// Tiles that cannot be read, or whose configuration is open, cannot be inspected
				// and return false.
				if (!facade.FindReadCompoundTileCore(tileLocation, TileAccessFlags.None, ChunkFetchKind.PlayerAction,
					EntityId.NullEntityId, out originLocationTile, out lookedAtTileTile) ||
					lookedAtTileTile.Configuration.Open) {
					return false;
				}

				if (!displayExpire && lookedAtTileTile.Configuration.Code == _displayCode) {
					return true;
				}
				_displayCode = lookedAtTileTile.Configuration.Code;

				// The tile is turned into its placer item, so it can be described through the same
				// item notification path as dropped items.
				Item lookedAtItem = TilePlacerItemBuilder.FromMaterial(lookedAtTileTile.Configuration);
				var itemBlob = BlobAllocator.Blob(true);
				itemBlob.SetString("code", "dornenor.notifications.inspectedItem");
				var copy = new ItemStack(lookedAtItem, 1);
				copy.Store(itemBlob.FetchBlob("item"));

				notification = GameContext.NotificationDatabase.CreateNotification(itemBlob,
					entity.Step,
					NotificationParams.EmptyParams,
					true);
				Blob.Deallocate(ref itemBlob);

				if (ServerContext.VillageDirector != null) {
					ServerContext.VillageDirector.Village.UnlockDatabase.RegisterNewItem(lookedAtItem, Dornenor.Behavior.Unlocks.ShippingUnlockNotificationShow.Show);
				}
			} else {
				// Looking at neither an entity nor a tile returns false.
				return false;
			}

			// Reached only for a new target. An entity of none of the listed kinds also resets the
			// timer here, even though no notification is shown.
			_displayStep = entity.Step;
			if (notification != null)
				if (entity.PlayerEntityLogic != null)
					entity.PlayerEntityLogic.ShowNotification(notification);

			return true;
		}

		protected override void AssignFrom(Item item) {
			Configuration = item.Configuration;
		}

		public override bool PlacementTilePreview(AvatarController avatar, Entity entity, Universe universe,
			Collections.Vector3IMap<Tile> previews) {
			return false;
		}

		public override ItemRenderer FetchRenderer() {
			return _builder.Renderer;
		}

		public override bool Same(Item item) {
			var inspect = item as InspectionTool;
			// Two tools match only when they share the same configuration object.
			return inspect != null && ReferenceEquals(Configuration, inspect.Configuration);
		}

		public override Components GetComponents() {
			return Configuration.Components;
		}

		public override bool HasAssociatedToolComponent(Components components) {
			return false;
		}

		/// <summary>
		/// Both overloads always offer the tool's interact verb, whatever is being looked at.
		/// </summary>
		public override bool TryResolveMainInteractVerb(Entity entity, EntityUniverseFacade facade, Vector3I location, TileConfiguration lookedAtTile, out string verb) {
			verb = InteractVerb();
			return true;
		}

		public override bool TryResolveMainInteractVerb(Entity entity, EntityUniverseFacade facade, Entity lookedAtEntity, out string verb) {
			verb = InteractVerb();
			return true;
		}
	}
}
