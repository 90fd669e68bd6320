/*
 * Exposes a tile's location, variant, tile configuration and subvoxel offset for frame animation.
 */
using Plukit.Base;
using Dornenor.Tiles;

namespace Dornenor.TileStates {
	interface IFrameAnimatedLogic {
		Vector3F GetTileSubvoxelOffset();
		uint GetVariant();
		Vector3I GetLocation();
		TileConfiguration GetTileConfig();
	}
}
