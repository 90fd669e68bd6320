using Plukit.Base;
using Dornenor.Logic;
using Dornenor.Tiles;

namespace Dornenor.TileStates.Mail {
	/// <summary>
	/// Tile-state builder that spawns a mail-writer entity for each mail-writer tile.
	/// </summary>
	public sealed class MailWriterTileStateBuilder : ITileStateBuilder {
		public void Dispose() {
		}

		public void Load() {
		}

		public string Kind() {
			return "dornenor.tileState.MailWriter";
		}

		public Entity Instance(Vector3I location, Tile tile, Universe universe) {
			return MailWriterTileStateEntityBuilder.Spawn(universe, tile, location);
		}
	}
}
