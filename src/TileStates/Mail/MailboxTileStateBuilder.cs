/*
 * Maps the mailbox tile-state kind to its entity: Instance spawns it through
 * MailboxTileStateEntityBuilder, whose KindCode is the same string returned by Kind.
 */
using Plukit.Base;
using Dornenor.Logic;
using Dornenor.Tiles;

namespace Dornenor.TileStates.Mail {
	public sealed class MailboxTileStateBuilder : ITileStateBuilder {
		public void Dispose() {
		}

		public void Load() {
		}

		public string Kind() {
			return "dornenor.tileState.Mailbox";
		}

		public Entity Instance(Vector3I location, Tile tile, Universe universe) {
			return MailboxTileStateEntityBuilder.Spawn(universe, tile, location);
		}
	}
}
