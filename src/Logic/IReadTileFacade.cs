/*
 * Reads the tile at a cursor into an out parameter and returns a bool, using the access flags,
 * fetch kind and requesting entity id.
 */
using Plukit.Base;
using Dornenor.Items;
using Dornenor.Tiles;

namespace Dornenor.Logic {
	public interface IReadTileFacade {
		bool ReadTile(Vector3I cursor, TileAccessFlags accessFlags, ChunkFetchKind kind, EntityId entityId, out Tile result);
	}
}
