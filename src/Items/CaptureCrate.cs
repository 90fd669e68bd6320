/*
 * Held tool that, on a fresh main click at a farm animal that is not a pet, packs the animal into
 * a new crate item and removes the animal from the world. Control finds the looked-at entity
 * through a chain of early-return checks. GenerateCrate then writes the animal's specification and
 * status into a temporary blob and asks the item database to spawn a RecapturedAnimalItem from it.
 * The crate is dropped at the animal's position with a pickup attempt, a capture notification is
 * shown, and the tool is consumed outside creative mode. TryResolveMainInteractVerb uses the same
 * pet exclusion to offer the catch verb.
 */
using Plukit.Base;
using Dornenor.Client;
using Dornenor.Core;
using Dornenor.Entities;
using Dornenor.FarmAnimals;
using Dornenor.FarmAnimals.Pets;
using Dornenor.Logic;
using Dornenor.Notifications;
using Dornenor.Player;

namespace Dornenor.Items {
	internal class CaptureCrate : Item {
		/// <summary>
		/// Shared builder that supplies the renderer returned by FetchRenderer.
		/// </summary>
		private readonly CaptureCrateBuilder _builder;

		public CaptureCrate(CaptureCrateBuilder builder) : base(builder.Kind()) {
			_builder = builder;
		}

		public override void Update(Entity entity, Timestep step, EntityUniverseFacade entityUniverseFacade) {
		}

		protected override void AssignFrom(Item item) {
			var crate = (CaptureCrate)item;
			Configuration = crate.Configuration;
		}

		public override void Restore(ItemConfiguration configuration, Blob blob) {
			// The code is overwritten before any default configuration is built, so a
			// configuration made from this blob sees the capture crate code whatever the blob held
			// before.
			blob.SetString("code", "dornenor.item.tool.captureCrate");

			if (configuration == null) {
				configuration = new ItemConfiguration(blob, false, false);
			}

			base.Restore(configuration, blob);
		}

		/// <summary>
		/// The blob is allocated and freed inside this method. The "specification" and "stats" keys
		/// are the ones RecapturedAnimalItem's constructor restores, and "tile" comes from the
		/// animal's template.
		/// </summary>
		public Item GenerateCrate(FarmAnimalSpecification specification, AnimalStatus stats) {
			var blob = BlobAllocator.Blob(true);
			blob.SetString("kind", RecapturedAnimalItem.KindCode());
			blob.SetString("tile", specification.Template.CrateTile);
			specification.Store(blob.FetchBlob("specification"));
			stats.Store(blob.FetchBlob("stats"));

			Item spawned = GameContext.ItemDatabase.SpawnItem(blob, null);

			// Freed only after SpawnItem has returned, because the item is built from this blob.
			Blob.Deallocate(ref blob);

			return spawned;
		}

		public override void Control(Entity entity, EntityUniverseFacade facade, ControlState main, ControlState alt) {
			// Acts on DownClick only, not on a held Down, so one press gives at most one capture.
			if (!main.DownClick) return;
			EntityId lookedAtEntity;
			if (!entity.Logic.ItemFacade.LookingAtEntity(out lookedAtEntity)) {
				return;
			}

			Entity lookedAtEnt;
			if (!facade.TryGetEntity(lookedAtEntity, out lookedAtEnt)) {
				return;
			}

			if (!GameContext.ModdingController.CanInteractWithEntity(entity, lookedAtEnt)) {
				return;
			}

			FarmAnimalEntityLogic animalLogic = lookedAtEnt.FarmAnimalEntityLogic;
			// Pets carry farm-animal logic too but are rejected, matching the check in
			// TryResolveMainInteractVerb.
			if (animalLogic == null || animalLogic is PetEntityLogic) {
				return;
			}

			// Read before the entity is removed, so the notification can still name the species.
			string animalCode = animalLogic.Specification.Code;
			Item crate = GenerateCrate(animalLogic.Specification, animalLogic.Status);

			// A failed spawn yields Item.NullItem, and the animal is then left in the world
			// untouched.
			if (crate == Item.NullItem) {
				return;
			}

			if (entity.Logic.CanChangeActiveItem()) return;

			var player = entity.PlayerEntityLogic;

			// The crate is dropped as a world item with jitter and an immediate pickup attempt,
			// rather than being placed directly in the inventory.
			ItemEntityBuilder.SpawnDroppedItem(entity, facade, new ItemStack(crate, 1), lookedAtEnt.Physics.Position, Vector3D.Zero, Vector3D.UnitY,
				SpawnDroppedFlags.SpawnJitter | SpawnDroppedFlags.AttemptPickup, -1, 0.0);

			Notification notification = GameContext.NotificationDatabase.CreateNotificationFromCode("dornenor.notifications.farmAnimal.Captured",
				entity.Step, NotificationParams.CreateFromTranslation(animalCode), false);

			if (player != null) player.ShowNotification(notification);

			// The animal is removed only after the crate has been spawned and dropped.
			facade.RemoveEntity(lookedAtEntity);
			if (!player.CreativeModeEnabled())
				entity.Inventory.ConsumeItem(new ItemStack(this, 1), "");
		}

		public override ItemRenderer FetchRenderer() {
			return _builder.Renderer;
		}

		public override bool PlacementTilePreview(AvatarController avatar, Entity entity, Universe universe, Collections.Vector3IMap<Tiles.Tile> previews) {
			return false;
		}

		public override bool Same(Item item) {
			return item is CaptureCrate && item.GetItemCode() == GetItemCode();
		}

		public override bool HasAssociatedToolComponent(Components components) {
			return false;
		}

		/// <summary>
		/// Verbs from the base class take precedence; otherwise the catch verb is offered only for
		/// non-pet farm animals.
		/// </summary>
		public override bool TryResolveMainInteractVerb(Entity entity, EntityUniverseFacade facade, Entity lookedAtEntity, out string verb) {
			if (base.TryResolveMainInteractVerb(entity, facade, lookedAtEntity, out verb)) {
				return true;
			}
			if (lookedAtEntity.FarmAnimalEntityLogic == null || lookedAtEntity.FarmAnimalEntityLogic is PetEntityLogic) {
				return false;
			}
			verb = "controlHint.verb.Catch";
			return true;
		}
	}
}
