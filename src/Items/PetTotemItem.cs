/*
 * Implements a tile-placing item that carries a pet: a type code, an optional full pet
 * specification and status values. Store and Restore keep these in a blob under "petType",
 * "specification" and "stats". Clone fills a spare of the same kind through AssignFrom, or else
 * builds a new totem through a blob round trip. When the totem is placed, PerformReplace passes
 * the new tile a blob with a specification, rolling a fresh one from the pet database template
 * when the totem knows only its type.
 */
using System;
using Plukit.Base;
using Dornenor.Tiles;
using Dornenor.Logic;
using Dornenor.Items.ItemComponents;
using Dornenor.FarmAnimals;

namespace Dornenor.Items {
	public sealed class PetTotemItem : TilePlacerItem {
		readonly PetTotemItemBuilder _petTotemBuilder;
		string _petType;
		Dornenor.FarmAnimals.Pets.PetSpecification _pet = null;
		AnimalStatus _stats = new Dornenor.FarmAnimals.Pets.PetStatus();

		internal PetTotemItem(PetTotemItemBuilder builder, Blob blob) : base(builder, blob) {
			_petTotemBuilder = builder;
			Kind = KindCode();
		}

		private PetTotemItem(PetTotemItem self, Blob blob) : base(self._petTotemBuilder, blob) {
			_petTotemBuilder = self._petTotemBuilder;
			Kind = KindCode();
		}

		public override ItemRenderer FetchRenderer() {
			return _petTotemBuilder.Renderer;
		}

		public static string KindCode() {
			return "dornenor.item.PetTotem";
		}

		public override bool Same(Item item) {
			var sameCast = item as PetTotemItem;
			if (sameCast == null) {
				return false;
			}
			// Two totems match only if both have no specification, or both have specifications
			// that are the same. Their type codes and stats must also match before the base
			// comparison runs.
			if (_pet != null && sameCast._pet != null && !_pet.Same(sameCast._pet)) return false;
			if (_pet == null && sameCast._pet != null) return false;
			if (_pet != null && sameCast._pet == null) return false;
			if (_petType != sameCast._petType) return false;
			if (!_stats.Same(sameCast._stats)) return false;
			return base.Same(item);
		}

		public override Item Clone(Item spare) {
			if (spare != null && spare.Kind == Kind) {
				((PetTotemItem)spare).AssignFrom(this);
				return spare;
			} else {
				// With no usable spare, the state is written to a temporary blob, read back into a
				// new totem, and then the blob is released.
				var blob = BlobAllocator.Blob(true);
				this.Store(blob);
				var clone = new PetTotemItem(this, blob);
				Blob.Deallocate(ref blob);
				return clone;
			}
		}

		protected override void AssignFrom(Item item) {
			var sameCast = (PetTotemItem)item;
			// The specification is shared by reference with the source totem; the stats go into
			// this totem's own status object.
			_pet = sameCast._pet;
			_stats.AssignFrom(sameCast._stats);
			_petType = sameCast._petType;
			base.AssignFrom(item);
		}

		public override void Store(Blob blob) {
			base.Store(blob);
			// The key is deleted when there is no specification, so a blob that is reused does not
			// keep a stale specification.
			if (_pet != null)
				_pet.Store(blob.FetchBlob("specification"));
			else
				blob.Delete("specification");

			_stats.Store(blob.FetchBlob("stats"));
			blob.SetString("petType", _petType);
		}

		public override void Restore(ItemConfiguration configuration, Blob blob) {
			// The type defaults to an empty string and is replaced by the specification's Code
			// whenever a specification is stored.
			_petType = blob.GetString("petType", "");
			if (blob.Contains("stats"))
				_stats.Restore(blob.GetBlob("stats"));
			if (blob.Contains("specification")) {
				// A new specification each time, as AssignFrom may share the old one with another
				// totem.
				_pet = new Dornenor.FarmAnimals.Pets.PetSpecification();
				_pet.Restore(blob.GetBlob("specification"));
				_petType = _pet.Code;
			} else {
				_pet = null;
			}
			base.Restore(configuration, blob);
		}

		protected override void PerformReplace(EntityUniverseFacade facade, Entity entity, Vector3I location, Tile tile, TileAccessFlags accessFlags) {
			var blob = BlobAllocator.Blob(true);
			if (_pet == null) {
				// A totem without a specification rolls a new random one from its type's template
				// each time it is placed.
				var template = GameContext.PetDatabase.GetTemplate(_petType);
				var specification = (Dornenor.FarmAnimals.Pets.PetSpecification)template.Instance(GameContext.RandomSource);
				specification.Store(blob.FetchBlob("specification"));
			} else {
				_pet.Store(blob.FetchBlob("specification"));
			}
			_stats.Store(blob.FetchBlob("stats"));
			// The tile is replaced with a blob that carries the specification and stats, and the
			// blob is released after the call.
			facade.ReplaceTile(entity, location, tile, blob, accessFlags, ChunkFetchKind.PlayerAction, EntityId.NullEntityId);
			Blob.Deallocate(ref blob);
		}
	}
}
