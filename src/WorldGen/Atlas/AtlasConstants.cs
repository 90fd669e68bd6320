/*
 * Fixes atlas tiles at 512 by 512 cells (shift 9), which gives 262144 cells per layer and a mask
 * of 511 for local coordinates.
 */
namespace Dornenor.WorldGen.Atlas {
    sealed class AtlasConstants {
        public const int SideShift = 9;
        public const int SideLength = 1 << SideShift;
        public const int CellCount = SideLength * SideLength;
        public const int TileSubSampleShift = 0;

        public const int SideMask = SideLength-1;
        
    }
}
