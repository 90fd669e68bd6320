/*
 * Pairs a near and a far chunk key, set together by the constructor.
 */
using Dornenor.Tiles;

namespace Dornenor.Logic
{
    public struct DroppedChunkRegion {
        public ChunkKey NearKey;
        public ChunkKey FarKey;

        public DroppedChunkRegion(ChunkKey near, ChunkKey far) {
            NearKey = near;
            FarKey = far;
        }
    }
}
