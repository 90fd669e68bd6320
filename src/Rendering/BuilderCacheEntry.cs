/*
 * Equality key built from a location, a tile and a long tag. Two entries match only when all three
 * fields are equal, and the hash combines the same three fields so that it agrees with equality.
 */
using Plukit.Base;
using Dornenor.Tiles;

namespace Dornenor.Rendering {
	public struct BuilderCacheEntry : System.IEquatable<BuilderCacheEntry> {
		Vector3I _location;
		readonly Tile _tile;
		readonly long _tag;

		public BuilderCacheEntry(Vector3I location, Tile tile, long tag) {
			this._location = location;
			this._tile = tile;
			this._tag = tag;
		}

		/// <summary>
		/// Entries at the same location with a different tile or tag are distinct keys.
		/// </summary>
		public bool Equals(BuilderCacheEntry other) {
			return _location == other._location && _tile == other._tile && _tag == other._tag;
		}

		public override bool Equals(object obj) {
			var other = (BuilderCacheEntry)obj;
			return _location == other._location
				&& _tile == other._tile && _tag==other._tag;
		}

		public override int GetHashCode() {
			unchecked {
				return _location.GetHashCode()
					^ _tag.GetHashCode()
					^ _tile.GetHashCode();
			}
		}
	}
}
