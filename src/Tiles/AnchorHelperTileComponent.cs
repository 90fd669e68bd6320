/*
 * Holds a tile's anchor direction, read from the optional "direction" entry of a cloned config,
 * and rotates it to match a placed tile; the builder registered as "anchorHelper" creates one per
 * config.
 */
using System;
using Plukit.Base;
using Dornenor.Logic;
using Dornenor.Player;

namespace Dornenor.Tiles {
	public sealed class AnchorHelperTileComponent : IDisposable {
		Blob _config;
		Vector3I _direction;

		public AnchorHelperTileComponent(Blob config) {
			_config = config.Clone();
			// With no entry the direction stays zero, which IsEnabled reports as disabled.
			if (config.Contains("direction")) _direction = _config.GetBlob("direction").GetVector3I();
		}

		public bool IsEnabled() {
			return !_direction.IsZero();
		}

		public Vector3I AnchorDirection(Tile tile) {
			return tile.Configuration.RotatePosition(tile, _direction);
		}

		public void Dispose() {
		    Blob.Deallocate(ref _config);
		}
	}

	[System.Reflection.Obfuscation(Exclude = true)]
	sealed class AnchorHelperTileComponentBuilder : ITileComponentBuilder {
		public string Kind() {
			return "anchorHelper";
		}

		public object Instance(TileConfiguration tile, Blob config) {
			return new AnchorHelperTileComponent(config);
		}
	}
}
