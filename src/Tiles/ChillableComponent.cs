/*
 * Registers the kind "chillable" through a builder whose component keeps nothing from the tile or
 * config it receives, so each instance carries no state.
 */
using Plukit.Base;
using Dornenor.Logic;
using Dornenor.Player;

namespace Dornenor.Tiles {
	public sealed class ChillableComponent {
		public ChillableComponent(TileConfiguration tile, Blob config) {
		}
	}

	sealed class ChillableComponentBuilder : ITileComponentBuilder {
		public string Kind() {
			return "chillable";
		}

		public object Instance(TileConfiguration tile, Blob config) {
			return new ChillableComponent(tile, config);
		}
	}
}
