/*
 * Tile component interface with a single Validate method.
 */
namespace Dornenor.Tiles.TileComponents {
	public interface ITileComponent {
		void Validate();
	}
}
