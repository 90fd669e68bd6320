/*
 * Adds boolean checks on whether an entity may interact with a tile or with another entity.
 */
using Plukit.Base;
using Dornenor.Logic;

namespace Dornenor.Modding {
	public interface IModHookV3 : IModHookV2 {
		bool CanInteractWithTile(Entity entity, Vector3F location, Dornenor.Tiles.Tile tile);
		bool CanInteractWithEntity(Entity entity, Entity lookingAtEntity);
	}
}
