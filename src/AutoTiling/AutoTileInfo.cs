/*
 * Reads auto-tiling rules from a list of blob entries and then resolves them against the full set
 * of tile definitions. The constructor turns each entry into an AutoTileEntry with search
 * parameters (a direction pair plus tile and category names to accept or reject) and results (a
 * direction pair, a tile code, an optional rotation and an alt value). Resolve has to run after
 * construction, once the definitions dictionary is filled. It replaces each search parameter's
 * name sets with the matching TileConfiguration objects and checks that each result tile code
 * other than "this" is defined, throwing otherwise.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Plukit.Base;
using Dornenor.Core;
using Dornenor.Tiles;

namespace Dornenor.AutoTiling {
	public class AutoTileInfo {
		/// <summary>
		/// One AutoTileEntry is built per blob entry, in list order, so Info keeps the order of the
		/// source list; an empty list leaves HasInfo false.
		/// </summary>
		public AutoTileInfo(List<BlobEntry> blobList) {
			foreach (var e in blobList) {
				var info = new AutoTileEntry();
				var blob = e.Blob();
				// A missing key reads as an empty string before conversion to Direction.
				info.LookFromOverride = blob.GetString("lookFromOverride", "").ToDirection();
				
				var directionsAsList = blob.GetList("directionsToLookIn");
				foreach (var directionEntry in directionsAsList) {
					var directionList = directionEntry.Blob();
					var direction = directionList.GetString("direction").ToDirection();
					// Unlike lookFromOverride, a missing secondDirection reads as null rather than
					// an empty string before conversion.
					var secondDirection = directionList.GetString("secondDirection", null).ToDirection();
					var categories = directionList.FetchList("tileCategoriesToLookFor").Select(x => x.GetString()).ToSet();
					var tiles = directionList.FetchList("tilesToLookFor").Select(x => x.GetString()).ToSet();
					var rejectedTiles = directionList.FetchList("tilesToReject").Select(x => x.GetString()).ToSet();
					var rejectedCategories = directionList.FetchList("tileCategoriesToReject").Select(x => x.GetString()).ToSet();

					// Rotation stays null when the key is absent, so a missing key is distinct
					// from an explicit rotation of 0.
					int? rotation = directionList.Contains("rotationToLookFor") ? (int?)directionList.GetLong("rotationToLookFor") : null;
					info.DirectionsToLookIn.Add(new AutoTileSearchParam(
						new KeyValuePair<Direction, Direction>(direction, secondDirection), categories, tiles, rejectedTiles, rejectedCategories, rotation));
				}

				var resultsAsList = blob.GetList("results");
				foreach (var resultEntry in resultsAsList) {
					var results = resultEntry.Blob();
					var tileToPlace = results.GetString("tileToPlace", "");
					// An empty or missing tileToPlace becomes the marker "this", which Resolve
					// skips when it checks that result tiles exist.
					if (tileToPlace.IsNullOrEmpty()) tileToPlace = "this";
					var direction = results.GetString("direction", "").ToDirection();
					var secondDirection = results.GetString("secondDirection", "").ToDirection();
					int? rotation = results.Contains("rotation") ? (int?)results.GetLong("rotation") : null;
					// The long value is cast straight to uint, and a missing key gives 0.
					var alt = (uint)results.GetLong("alt", 0);

					info.Results.Add(new AutoTileResult(new KeyValuePair<Direction, Direction>(direction, secondDirection), tileToPlace, rotation, alt));
				}

				Info.Add(info);
			}
		}

		public bool HasInfo() {
			return Info.Count > 0;
		}

		public readonly List<AutoTileEntry> Info = new List<AutoTileEntry>();

		/// <summary>
		/// Call this only after every tile is in definitions, because each search parameter keeps
		/// only the tiles present at that moment.
		/// </summary>
		public void Resolve(TileConfiguration tile, Dictionary<string, TileConfiguration> definitions) {
			foreach (var info in Info) {
				info.Resolve(tile, definitions);
			}
		}
	}

	public class AutoTileEntry {
		public List<AutoTileSearchParam> DirectionsToLookIn = new List<AutoTileSearchParam>();
		public Direction LookFromOverride;
		public List<AutoTileResult> Results = new List<AutoTileResult>();

		/// <summary>
		/// AutoTileSearchParam is a struct, so v is a copy. Resolve fills MatchingTiles on that
		/// copy, and the write-back on the next line puts the resolved value into the list; without
		/// it the list would keep the unresolved values.
		/// </summary>
		public void Resolve(TileConfiguration tile, Dictionary<string, TileConfiguration> definitions) {
			for (var i = 0; i < DirectionsToLookIn.Count; i++) {
				var v = DirectionsToLookIn[i];
				v.Resolve(definitions);
				DirectionsToLookIn[i] = v;
			}
			foreach (var result in Results) {
				// "this" refers to the tile that owns the rule, so it needs no lookup.
				if (result.Tile == "this") continue;
				if (!definitions.ContainsKey(result.Tile)) {
					throw new Exception("Failed to find autotiling result: " + result.Tile + " used by tile: " + tile.Code);
				}
			}
		}
	}

	/// <summary>
	/// Built with name sets, then turned by Resolve into MatchingTiles. After Resolve the name sets
	/// are set to null and only MatchingTiles carries the result.
	/// </summary>
	public struct AutoTileSearchParam {
		public KeyValuePair<Direction, Direction> Direction;
		public Vector3I DirectionOffsetSum;
		public HashSet<TileConfiguration> MatchingTiles;
		
		private HashSet<string> _categories;
		private HashSet<string> _tiles;
		private HashSet<string> _rejectedTiles;
		private HashSet<string> _rejectedCategories;

		public int? Rotation;
		public AutoTileSearchParam(KeyValuePair<Direction, Direction> direction, HashSet<string> categories, HashSet<string> tiles, HashSet<string> rejectedTiles, HashSet<string> rejectedCategories, int? rotation) {
			MatchingTiles = null;
			Direction = direction;
			// The two direction vectors are added. For example, if Key gave (1,0,0) and Value gave
			// (0,1,0), the offset would be (1,1,0).
			DirectionOffsetSum = Direction.Key.ToVector() + Direction.Value.ToVector();
			_categories = categories;
			_tiles = tiles;
			_rejectedTiles = rejectedTiles;
			_rejectedCategories = rejectedCategories;
			Rotation = rotation;
		}

		public void Resolve(Dictionary<string, TileConfiguration> definitions) {
			if (MatchingTiles == null) MatchingTiles = new HashSet<TileConfiguration>();
			MatchingTiles.Clear();
			foreach (var kvp in definitions) {
				// A tile is a candidate if its code is listed or if any of its categories is
				// listed.
				var searchingForTile = _tiles.Contains(kvp.Value.Code);
				if (!searchingForTile) {
					var searchingForCategory = _categories.HasIntersection(kvp.Value.Categories);
					if (!searchingForCategory) {
						continue;
					}
				}
				// Rejection by code or category overrides acceptance. A tile named in
				// tilesToLookFor is still dropped if one of its categories is rejected.
				if (_rejectedTiles.Contains(kvp.Value.Code)) {
					continue;
				}
				if (_rejectedCategories.HasIntersection(kvp.Value.Categories)) {
					continue;
				}
				MatchingTiles.Add(kvp.Value);
			}
			// A search parameter that accepts nothing throws, so a rule whose filters exclude
			// every tile fails at load time.
			if (MatchingTiles.Count == 0) throw new Exception("AutoTileSearchParam has no material it matches with. ");
			_categories = null;
			_tiles = null;
			_rejectedTiles = null;
			_rejectedCategories = null;
		}
	}

	public struct AutoTileResult {
		public KeyValuePair<Direction, Direction> Direction;
		public Vector3I DirectionOffsetSum;
		public string Tile;
		public int? Rotation;
		public uint Alt;
		public AutoTileResult(KeyValuePair<Direction, Direction> direction, string tile, int? rotation, uint alt) {
			Direction = direction;
			// Computed the same way as AutoTileSearchParam.DirectionOffsetSum, as the sum of the
			// two direction vectors.
			DirectionOffsetSum = Direction.Key.ToVector() + Direction.Value.ToVector();
			Tile = tile;
			Rotation = rotation;
			Alt = alt;
		}
	}
}
