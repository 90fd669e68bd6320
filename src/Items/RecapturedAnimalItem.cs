/*
 * Placeable item that carries a captured farm animal: a TilePlacerItem whose blob also holds the
 * animal's specification and status under "specification" and "stats". Both constructors, Restore,
 * Store and AssignFrom move these two parts through the same keys. When the crate tile is placed,
 * PerformReplace passes them into the tile's blob. The name and description insert the animal's
 * name into translated formats. Two items are the same when their animal specifications match and
 * both place the same tile.
 */
using System;
using Plukit.Base;
using Dornenor.FarmAnimals;
using Dornenor.Logic;
using Dornenor.Tiles;

namespace Dornenor.Items {
	public class RecapturedAnimalItem : TilePlacerItem {
		private readonly RecapturedAnimalItemBuilder _recapturedAnimalbuilder;

		/// <summary>
		/// Initialised here so that Restore and Store always have objects to work on; AssignFrom
		/// replaces both with fresh copies.
		/// </summary>
		private FarmAnimalSpecification _animal = new FarmAnimalSpecification();
		private AnimalStatus _status = new AnimalStatus();

		internal RecapturedAnimalItem(RecapturedAnimalItemBuilder builder, Blob blob) :
			base(builder, blob) {
			_recapturedAnimalbuilder = builder;
			// Kind is set to this item's kind code after the base constructor has run.
			Kind = KindCode();

			_animal.Restore(blob.GetBlob("specification"));
			_status.Restore(blob.GetBlob("stats"));
		}

		/// <summary>
		/// Used by Clone: it restores the specification and status from the stored blob.
		/// </summary>
		private RecapturedAnimalItem(RecapturedAnimalItem self, Blob blob) :
			base(self._recapturedAnimalbuilder, blob) {
			_recapturedAnimalbuilder = self._recapturedAnimalbuilder;
			Kind = KindCode();

			_animal.Restore(blob.GetBlob("specification"));
			_status.Restore(blob.GetBlob("stats"));
		}

		public FarmAnimalSpecification GetAnimalSpecification() {
			return _animal;
		}

		public override ItemRenderer FetchRenderer() {
			return _recapturedAnimalbuilder.Renderer;
		}

		public static string KindCode() {
			return "dornenor.item.RecapturedAnimalItem";
		}

		public override string GetItemTranslation(Translation.LanguageDatabase lang) {
			string format = lang.GetTranslationString("dornenor.tileObject.farmAnimals.RecapturedAnimal.name");
			return String.Format(format, _animal.Name);
		}

		public override string GetItemDescription(Translation.LanguageDatabase lang) {
			string format = lang.GetTranslationString("dornenor.tileObject.farmAnimals.RecapturedAnimal.description");
			return String.Format(format, _animal.Name);
		}

		public override bool Same(Item item) {
			var other = item as RecapturedAnimalItem;
			if (other == null) {
				return false;
			} else if (!_animal.Same(other._animal)) {
				return false;
			}
			// Compared by tile code. For example, two crates holding the same animal but with
			// different crate tiles are not the same.
			return TileConfig.Code == other.TileConfig.Code;
		}

		/// <summary>
		/// A spare of the same kind is overwritten in place; otherwise this item is stored to a
		/// blob and rebuilt through the private constructor.
		/// </summary>
		public override Item Clone(Item spare) {
			if (spare != null && spare.Kind == Kind) {
				((RecapturedAnimalItem)spare).AssignFrom(this);
				return spare;
			} else {
				var blob = BlobAllocator.Blob(true);
				Store(blob);
				return new RecapturedAnimalItem(this, blob);
			}
		}

		protected override void AssignFrom(Item item) {
			var other = (RecapturedAnimalItem)item;
			// Copies, not shares, the specification and status objects of the source item.
			var copy = BlobAllocator.Blob(true);
			other._animal.Store(copy.FetchBlob("specification"));
			other._status.Store(copy.FetchBlob("stats"));
			_animal = new FarmAnimalSpecification();
			_status = new AnimalStatus();
			_animal.Restore(copy.GetBlob("specification"));
			_status.Restore(copy.GetBlob("stats"));
			Blob.Deallocate(ref copy);
			// The base assignment runs only after the animal data has been copied.
			base.AssignFrom(item);
		}

		public override void Store(Blob blob) {
			base.Store(blob);
			_animal.Store(blob.FetchBlob("specification"));
			_status.Store(blob.FetchBlob("stats"));
		}

		public override void Restore(ItemConfiguration configuration, Blob blob) {
			_animal.Restore(blob.GetBlob("specification"));
			_status.Restore(blob.FetchBlob("stats"));
			base.Restore(configuration, blob);
		}

		protected override void PerformReplace(EntityUniverseFacade facade, Entity entity, Vector3I location,
			Tile tile, TileAccessFlags accessFlags) {
			// The tile blob carries the specification and status under the same keys the item uses
			// itself.
			var blob = BlobAllocator.Blob(true);

			_animal.Store(blob.FetchBlob("specification"));
			_status.Store(blob.FetchBlob("stats"));

			facade.ReplaceTile(entity, location, tile, blob, accessFlags, ChunkFetchKind.PlayerAction,
				EntityId.NullEntityId);
			// Freed after ReplaceTile has returned.
			Blob.Deallocate(ref blob);
		}
	}
}
