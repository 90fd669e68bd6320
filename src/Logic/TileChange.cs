/*
 * Value pairing a tile position with the chunk tile to place there.
 */
using Plukit.Base;
using Dornenor.Tiles;

namespace Dornenor.Logic {

    public struct TileChange {

        public Vector3I Position;
        public ChunkTile Tile;

        public TileChange(Vector3I position, ChunkTile tile) {
            Position = position;
            Tile = tile;
        }
    }
}
