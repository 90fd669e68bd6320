/*
 * Gives items what they need from the entity holding them: the tile, anchor or entity it looks at,
 * its rights and inventory room, the tile placement variant and rotation, and swapping the active
 * item for another.
 */
using Plukit.Base;

namespace Dornenor.Logic {
	public interface IEntityItemFacade {
		bool LookingAtTile(out Vector3I position, out Vector3I adjacent);
		bool LookingAtEntity(out EntityId entityId);
		bool LookingAtTileAnchor(EntityUniverseFacade facade, out Vector3I location);
		bool HasRight(string right);
		bool CanFitSomeOfStackInInventory(ItemStack stack);
		uint TilePlacementVariant();
		uint TilePlacementRotation();
		void ConsumeOneActiveItemAndProduceItem(ItemStack item, EntityUniverseFacade facade);
	}
}
