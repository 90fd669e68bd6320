/*
 * Consumable item that swaps the tile the player is looking at for another tile, following the
 * replacement definitions in its configuration's ReplacerItemComponent. Control queues the seed
 * action while main is held, and Place does the replacement. Place rejects a missing component,
 * nothing looked at, an unreadable tile, a tile with a plant directly above it, a tile with no
 * matching definition, and a replacement the facade refuses. On success it replaces the tile,
 * plays the tile's place effect and consumes one item outside creative mode. A missing definition
 * or a refused replacement shows a needTile notification, but only on the first placement attempt.
 */
using Plukit.Base;
using Dornenor.Client;
using Dornenor.Core;
using Dornenor.Effects;
using Dornenor.Farming;
using Dornenor.Items.ItemComponents;
using Dornenor.Logic;
using Dornenor.Notifications;
using Dornenor.Player;
using Dornenor.Tiles;
using Dornenor.WorldGen.Biomes;

namespace Dornenor.Items {
	internal sealed class TileReplacerItem : Item, IPlacingItem {
		private readonly TileReplacerItemBuilder _builder;

		public TileReplacerItem(TileReplacerItemBuilder builder, ItemConfiguration config, Blob blob) :
			base(builder.Kind()) {
			_builder = builder;
			Restore(config, blob);
		}

		public override void Update(Entity entity, Timestep step, EntityUniverseFacade entityUniverseFacade) {
		}

		public override void Control(Entity entity, EntityUniverseFacade facade, ControlState main, ControlState alt) {
			if (main.Down) {
				entity.Logic.ActionFacade.NextAction(EntityActions.SeedEntityAction.KindCode());
			}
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

		/// <summary>
		/// The target comes from where the player is looking; loc is not used.
		/// </summary>
		public bool Place(Entity entity, Vector3I loc, EntityUniverseFacade facade, bool firstPlacementAttempt) {
			Tile lookedAt;
			var replacer = Configuration.Components.GetOrDefault<ReplacerItemComponent>();

			if (replacer == null) {
				return false;
			}

			Vector3I tileLocation, adjacentLocation;
			if (!entity.Logic.ItemFacade.LookingAtTile(out tileLocation, out adjacentLocation)) {
				return false;
			}

			if (!facade.ReadTile(tileLocation, TileAccessFlags.None, ChunkFetchKind.PlayerAction, EntityId.NullEntityId, out lookedAt)) {
				return false;
			}

			// A plant on the tile directly above blocks the replacement; an unreadable tile above
			// does not.
			var aboveLookAt = tileLocation + Vector3I.Up;

			Tile aboveTile;
			if (facade.ReadTile(aboveLookAt, TileAccessFlags.None, ChunkFetchKind.PlayerAction, EntityId.NullEntityId, out aboveTile)) {
				PlantConfiguration plantConfig;
				GameContext.PlantDatabase.TryGetByTile(aboveTile, out plantConfig);
				if (plantConfig != null) {
					return false;
				}
			}

			// The first definition whose source code matches the looked-at tile wins, and any
			// later duplicates are ignored.
			int index = replacer.Definitions.FindIndex(x => x.ToReplaceTile == lookedAt.Configuration.Code);

			if (index == -1) {
				PlacementFailureNotification(entity, replacer, !firstPlacementAttempt);
				return false;
			}

			var tileReplacer = replacer.Definitions[index];
			var tileConfiguration = GameContext.TileDatabase.GetTileConfiguration(tileReplacer.ReplaceWithTile);
			// With ApplyColouration, the variant is regenerated from the X and Z position and the
			// old tile's rotation; otherwise the old variant is kept as is.
			uint targetVariant = tileReplacer.ApplyColouration
				? ColourationGenerator.GenerateColourVariant(tileConfiguration, tileLocation.X, tileLocation.Z, lookedAt.Configuration.Rotation(lookedAt.Variant()))
				: lookedAt.Variant();
			var newTile = tileConfiguration.MakeTile(targetVariant);

			// This check includes totem protection and notifies the player about it, whereas the
			// replace call below passes no access flags.
			if (!facade.CanReplaceTile(entity, tileLocation, newTile, TileAccessFlags.CheckTotemProtection | TileAccessFlags.NotifyPlayerOnTotemProtection,
				ChunkFetchKind.PlayerAction, EntityId.NullEntityId)) {
				PlacementFailureNotification(entity, replacer, !firstPlacementAttempt);
				return false;
			}

			// A null blob means the new tile gets no extra data.
			facade.ReplaceTile(entity, tileLocation, newTile, null, TileAccessFlags.None, ChunkFetchKind.PlayerAction, EntityId.NullEntityId);
			var center = newTile.Configuration.TileCenter(tileLocation, newTile.Variant());
			BaseEffects.PlaceTileEffect(entity, newTile.Configuration.PlaceSoundGroup,
				BaseEffects.PlaceParticleCode, center, newTile.Configuration.FaceColor[2]);

			if (!entity.PlayerEntityLogic.CreativeModeEnabled())
				entity.Inventory.ConsumeItem(new ItemStack(this, 1), "");

			return true;
		}

		/// <summary>
		/// Notifies only players, and only when not suppressed. Place passes
		/// !firstPlacementAttempt, so only the first attempt produces a notification.
		/// </summary>
		private static void PlacementFailureNotification(Entity entity, ReplacerItemComponent component,
		bool suppressNotification) {
			var player = entity.PlayerEntityLogic;
			if (player == null)
				return;

			if (suppressNotification)
				return;

			var notification = GameContext.NotificationDatabase.CreateNotificationFromCode(
				"dornenor.notifications.needTile", entity.Step, NotificationParams.CreateFromTranslation(component.NotificationTile + ".name"), false);
			player.ShowNotification(notification);
		}

		public override bool Same(Item item) {
			var replacer = item as TileReplacerItem;
			return replacer != null && ReferenceEquals(Configuration, replacer.Configuration);
		}

		public override Components GetComponents() {
			return Configuration.Components;
		}

		public override bool HasAssociatedToolComponent(Components components) {
			return false;
		}
	}
}
