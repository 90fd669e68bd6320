/*
 * Reads a box of tiles that may span several chunks, and the read can finish over repeated calls.
 * When the box changes or the previous read finished, Read rebuilds the list of chunk keys
 * covering it. It then fetches those chunks, has each delivered chunk write into one shared tile
 * buffer, and releases the chunk. Chunks not yet delivered stay active, and Read returns false
 * until a later call for the same box gets them all, at which point the buffer passes to the
 * caller. Reset drops a partial read.
 */
using Plukit.Base;
using Dornenor.Items;
using Dornenor.Logic;
using Dornenor.Server;
using Dornenor.Tiles;
namespace Dornenor.Behavior
{
    public class TotemTileRegionBatch
    {
        readonly ChunkFetch _fetches = new ChunkFetch();
        Tile[] _tiles;
        Vector3I _origin;
        Vector3I _size;
        /// <summary>
        /// Starts true so that the first Read builds a fresh fetch list.
        /// </summary>
        bool _done = true;

        public bool Read(Vector3I origin, Vector3I size, TileAccessFlags accessFlags, IDirectorUniverseFacade facade, out Tile[] tiles)
        {
            if (_origin != origin || _size != size || _done)
            {
                _origin = origin;
                _size = size;

                if (_tiles != null)
                {
                    Allocator.TileAllocator.Release(ref _tiles);
                }

                _fetches.Clear();

                var corner = new ChunkKey(origin);
                // Subtracting One puts the far corner on the last tile inside the box rather than
                // one past it.
                var farCorner = new ChunkKey(origin + size - Vector3I.One);

                for (var y = corner.Y; y <= farCorner.Y; y += 8)
                {
                    for (var z = corner.Z; z <= farCorner.Z; z += 8)
                    {
                        for (var x = corner.X; x <= farCorner.X; x += 8)
                        {
                            _fetches.Add(new ChunkKey(x, y, z));
                        }
                    }
                }

                _done = false;
            }

            facade.FetchChunks(_fetches, accessFlags, ChunkFetchKind.TotemTileRegionBatch, EntityId.NullEntityId);
            _done = true;

            for (var i = 0; i < _fetches.Count; i++)
            {
                if (!_fetches.Actives[i])
                {
                    continue;
                }

                var holder = _fetches.Chunks[i];

                if (holder.V == null)
                {
                    _done = false;
                    continue;
                }

                if (_tiles == null)
                {
                    _tiles = Allocator.TileAllocator.AllocateDirty(size.Volume());
                }
                holder.V.ReadRegion(origin, size, _tiles);
                _fetches.Actives[i] = false;
                Chunk.Release(ref _fetches.Chunks[i].V, CT.UnknownChunkFetch);
            }

            if (_done)
            {
                _fetches.Clear();
                // Ownership of the buffer moves to the caller. Nulling the field keeps a later
                // Read or Reset from releasing it.
                tiles = _tiles;
                _tiles = null;
                return true;
            }

            Logger.WriteLine("TotemTileRegionBatch incomplete. remaining: " + _fetches.CountActive() + " / total: " + _fetches.Count);
            tiles = null;
            return false;
        }

        public void Reset()
        {
            if (_tiles != null)
            {
                Allocator.TileAllocator.Release(ref _tiles);
            }
            _fetches.Clear();
            _done = true;
        }
    }

}
