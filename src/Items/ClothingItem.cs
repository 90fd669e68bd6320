/*
 * Wearable accessory carried as an item, identified by an accessory code plus an optional palette
 * stored in its blob. Restore looks up the accessory and derives the item configuration from the
 * accessory and palette, and does nothing when both are unchanged. Store writes them back, which
 * lets AssignFrom copy another item by round-tripping through a blob. The code, name and
 * description come from the accessory rather than the configuration. A main click only shows a
 * notification pointing to the wardrobe, while an alt click requests docking.
 */
using Plukit.Base;
using Dornenor.Characters;
using Dornenor.Client;
using Dornenor.Collections;
using Dornenor.Core;
using Dornenor.Logic;
using Dornenor.Player;
using Dornenor.Tiles;
using Dornenor.Translation;

namespace Dornenor.Items {
	public class ClothingItem : Item {
		private readonly ClothingItemBuilder _builder;
		public CharacterAccessory Accessory { get; private set; }
		public string Palette { get; private set; }

		public ClothingItem(ClothingItemBuilder builder, string kind, Blob blob) : base(kind) {
			_builder = builder;
			// Restoring with no configuration forces Restore to look up the accessory and build
			// the configuration from it.
			Restore(null, blob);
		}

		public override string GetItemCode() {
			return Accessory.Code;
		}

		public override string GetItemTranslation(LanguageDatabase lang) {
			return Accessory.GetTranslatedName(lang);
		}

		public override string GetItemDescription(LanguageDatabase lang) {
			return Accessory.GetTranslatedDescription(lang);
		}

		public override void Store(Blob blob) {
			base.Store(blob);

			blob.SetString("accessory", Accessory.Code);
			blob.SetString("palette", Palette);
		}

		public override void Update(Entity entity, Timestep step, EntityUniverseFacade entityUniverseFacade) {
		}

		public override void Control(Entity entity, EntityUniverseFacade facade, ControlState main, ControlState alt) {
			// Alt docks the item only when main is not held at the same time; otherwise a main
			// click just points the player to the wardrobe.
			if (alt.DownClick && !main.Down) {
				TryRequestPlayerDockItemAction(entity, facade);
			} else if (main.DownClick) {
				var notification = GameContext.NotificationDatabase.CreateNotificationFromCode(
					"dornenor.notifications.wardrobe.UseAWardrobe",
					entity.Step,
					Notifications.NotificationParams.EmptyParams,
					false);

				entity.PlayerEntityLogic.ShowNotification(notification);
			}
		}

		protected override void AssignFrom(Item item) {
			// The copy goes through Store and Restore instead of sharing fields, so Accessory,
			// Palette and the configuration are derived again.
			Blob blob = BlobAllocator.Blob(true);
			item.Store(blob);
			Restore(item.Configuration, blob);
		}

		public override bool PlacementTilePreview(AvatarController avatar, Entity entity, Universe universe, Vector3IMap<Tile> previews) {
			return false;
		}

		public override ItemRenderer FetchRenderer() {
			return _builder.Renderer;
		}

		public static string KindCode() {
			return "dornenor.item.Clothing";
		}

		public sealed override void Restore(ItemConfiguration configuration, Blob blob) {
			string accessoryCode = blob.GetString("accessory");
			// A missing palette reads as an empty string.
			string palette = blob.GetString("palette", "");

			// Same accessory and palette means the current configuration still applies, so even a
			// different configuration passed in is ignored.
			if (Accessory != null && Accessory.Code == accessoryCode && Palette == palette) {
				return;
			}

			// A null configuration, or a changed code or palette, replaces the configuration
			// passed in with the one the accessory gives for this palette.
			if (configuration == null || !Accessory.Code.Equals(accessoryCode) || !palette.Equals(Palette)) {
				Accessory = GameContext.CharacterDesignDatabase.GetAccessoryByCode(accessoryCode);
				Palette = palette;
				configuration = Accessory.GetItemConfiguration(Palette);
			}

			base.Restore(configuration, blob);
		}

		public override bool Same(Item item) {
			var clothing = item as ClothingItem;
			// Accessories are compared by reference, so two items match only if they hold the same
			// accessory object.
			if (clothing == null || !ReferenceEquals(Accessory, clothing.Accessory)) {
				return false;
			}
			// Null and empty palettes count as equal: "" matches null, but "" does not match
			// "red".
			if (Palette.IsNullOrEmpty()) {
				return clothing.Palette.IsNullOrEmpty();
			} else if (clothing.Palette.IsNullOrEmpty()) {
				return false;
			}

			return Palette.Equals(clothing.Palette);
		}

		public override bool HasAssociatedToolComponent(Components components) {
			return false;
		}

		public override bool MatchesSpecification(Blob blob) {
			if (!base.MatchesSpecification(blob)) {
				return false;
			}
			string accessory = blob.GetString("accessory", "");
			if (accessory != Accessory.Code) {
				return false;
			}
			// The palette is checked only when the specification names one; without it, any
			// palette of the accessory matches.
			if (blob.Contains("palette")) {
				return Palette == blob.GetString("palette");
			}
			return true;
		}
	}
}
