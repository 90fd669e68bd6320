/*
 * Builds, once in the static constructor, lookup tables over the ChunkGenerationLevel enum, each
 * indexed by a level's integer value. The tables hold the neighbouring levels in ascending value
 * order, each level's dependency box, and the boxes accumulated from that level to the last. From
 * them it precomputes, for every level valued 1000 or more, a hash-sorted list of chunk offsets
 * around a chunk; GenerateChunkKeys shifts that list onto a requested chunk. Next and Previous
 * step through the level order, and MakeCompact and UnpackCompact translate name for name between
 * the full and compact enums.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Plukit.Base;
using Dornenor.Lighting;
using Dornenor.Tiles;

namespace Dornenor.WorldGen {
	sealed class ChunkGenerationLevelHelper {
		/// <summary>
		/// Each table has one slot per possible enum value, so every ChunkGenerationLevel value
		/// must stay below 20000 or the static constructor indexes past the end.
		/// </summary>
		private static readonly ChunkGenerationLevel[] NextGenerationLevel = new ChunkGenerationLevel[20000];
		private static readonly ChunkGenerationLevel[] PreviousGenerationLevel = new ChunkGenerationLevel[20000];
		private static readonly ChunkGenerationLevelDependencyBox[] DependencyBoxes = new ChunkGenerationLevelDependencyBox[20000];
		private static readonly ChunkGenerationLevelDependencyBox[] SummedDependencyBoxes = new ChunkGenerationLevelDependencyBox[20000];
		/// <summary>
		/// The constructor sets every slot to -1 first, so slots for values that are not levels
		/// stay -1. LevelMapping gives a level's position in Levels, and GenerationLevelMapping
		/// gives its position in GenerationLevels and ChunkKeysPresorted.
		/// </summary>
		private static readonly int[] LevelMapping = new int[20000];
		private static readonly int[] GenerationLevelMapping = new int[20000];

		/// <summary>
		/// Holds all enum values in the ascending numeric order Enum.GetValues returns, which the
		/// neighbour links and the SkipWhile below rely on.
		/// </summary>
		private static readonly ChunkGenerationLevel[] Levels;
		public static ChunkGenerationLevel[] GenerationLevels;

		public static ChunkGenerationLevel LastReliableRegenerationLevel = ChunkGenerationLevel.BaseTerrain;

		public static Vector3I[][] ChunkKeysPresorted;
		/// <summary>
		/// Summed box of the lowest level, which by construction has every level's box put through
		/// Combine into it.
		/// </summary>
		public static ChunkGenerationLevelDependencyBox MaxDependencyBox;

		static ChunkGenerationLevelHelper() {
			for (int i = 0; i < LevelMapping.Length; i++) {
				LevelMapping[i] = -1;
				GenerationLevelMapping[i] = -1;
			}
			Levels = Enum.GetValues(typeof(ChunkGenerationLevel)).Cast<ChunkGenerationLevel>().ToArray();
			for (int idx = 0; idx < Levels.Length; idx++) {
				var cc = Levels[idx];
				LevelMapping[(int)cc] = idx;
				// The highest level gets no Next entry and the lowest no Previous entry, so those
				// slots keep the default enum value.
				if (idx + 1 < Levels.Length) NextGenerationLevel[(int)cc] = Levels[idx + 1];
				if (idx > 0) PreviousGenerationLevel[(int)cc] = Levels[idx - 1];

				// Set before the switch. The default case throws, so a new enum member needs its
				// own case here or the static constructor fails.
				DependencyBoxes[(int)cc] = new ChunkGenerationLevelDependencyBox();
				switch(cc) {
					case ChunkGenerationLevel.None:
					case ChunkGenerationLevel.Dummy1:
					case ChunkGenerationLevel.Dummy2:
					case ChunkGenerationLevel.Dummy3:
					case ChunkGenerationLevel.BaseTerrain:
					case ChunkGenerationLevel.Paths:
					case ChunkGenerationLevel.DeprecatedShrubs:
					case ChunkGenerationLevel.Grassify:
					case ChunkGenerationLevel.GroundDecoration:
					case ChunkGenerationLevel.Gatherables:
					case ChunkGenerationLevel.Generated:
						DependencyBoxes[(int)cc] = new ChunkGenerationLevelDependencyBox();
						break;
					case ChunkGenerationLevel.Buildings:
						// Boxes are in world units: Buildings looks 8 out sideways and 8 up, and
						// PostBuildings is the same box turned to look 8 down.
						DependencyBoxes[(int)cc] = new ChunkGenerationLevelDependencyBox(new Vector3I(-8, 0, -8), new Vector3I(8, 8, 8));
						break;
					case ChunkGenerationLevel.PostBuildings:
						DependencyBoxes[(int)cc] = new ChunkGenerationLevelDependencyBox(new Vector3I(-8, -8, -8), new Vector3I(8, 0, 8));
						break;
					case ChunkGenerationLevel.Trees:
						// Trees reaches 16 sideways and 32 upward; PostTrees mirrors that
						// downward.
						DependencyBoxes[(int)cc] = new ChunkGenerationLevelDependencyBox(new Vector3I(-16, 0, -16), new Vector3I(16, 32, 16));
						break;
					case ChunkGenerationLevel.PostTrees:
						DependencyBoxes[(int)cc] = new ChunkGenerationLevelDependencyBox(new Vector3I(-16, -32, -16), new Vector3I(16, 0, 16));
						break;
					case ChunkGenerationLevel.RayLighted:
						DependencyBoxes[(int)cc] = LightingManager.RayLightedChunkRegion;
						break;
					case ChunkGenerationLevel.Lighted:
						DependencyBoxes[(int)cc] = LightingManager.BounceLightedChunkRegion;
						break;
					default:
						throw new ArgumentOutOfRangeException();
				}
			}
			// Walks from the last level back to the first, so each level's summed box is its own
			// box combined with the summed box of every later level.
			for (int idx = Levels.Length - 1; idx >= 0; idx--) {
				var cc = Levels[idx];
				if (idx == (Levels.Length - 1)) {
					SummedDependencyBoxes[(int)cc] = DependencyBoxes[(int)cc];
				} else {
					var prev = Levels[idx + 1];

					SummedDependencyBoxes[(int)cc] = SummedDependencyBoxes[(int)prev].Combine(DependencyBoxes[(int)cc]);
				}
				// Overwritten on every pass; after idx 0 it holds the first level's summed box.
				MaxDependencyBox = SummedDependencyBoxes[(int)cc];
			}

			// Overrides the links set above: stepping back from value 1000 lands on None, and
			// stepping forward from value 0 lands on BaseTerrain, skipping any levels between them
			// in enum order.
			PreviousGenerationLevel[1000] = ChunkGenerationLevel.None;
			NextGenerationLevel[0] = ChunkGenerationLevel.BaseTerrain;

			// Because Levels is ascending, this keeps every level valued 1000 or more, in order.
			GenerationLevels = Levels.SkipWhile(x => (int)x < 1000).ToArray();
			var results = new List<Vector3I[]>();
			int idxIdx = 0;
			foreach (var cc in GenerationLevels) {
				GenerationLevelMapping[(int)cc] = idxIdx++;
				Vector3I min = new Vector3I();
				Vector3I max = new Vector3I();
				// Each level's region comes from the summed box of the next level. The last level,
				// Lighted, stands at the table's last index; it has no next level, so it keeps an
				// empty region.
				if ((int)cc != SummedDependencyBoxes.Length - 1) {
					var sum = SummedDependencyBoxes[(int)Next(cc)];
					min = sum.Min;
					max = sum.Max;
				}
				// Converts the box into chunks of 8 and pads it by 2 chunks per side. Abs puts min
				// on the negative side and max on the positive side. For example, a summed box
				// from (-16,-32,-16) to (16,32,16) gives 2 and 4 chunks, so min is (-4,-6,-4), max
				// is (4,6,4), and the area is 9 by 13 by 9 = 1053 keys.
				min = Vector3I.QhCeil(min.ToVector3D().Abs() / 8d) * -1;
				max = Vector3I.QhCeil(max.ToVector3D().Abs() / 8d);
				min -= new Vector3I(2);
				max += new Vector3I(2);
				var area = max - min + Vector3I.One;
				var combinedArea = area.X * area.Y * area.Z;

				var keys = new List<ChunkKey>(combinedArea);
				// Filled in y, z, x order, but the sort below replaces that order.
				for (int y = min.Y; y <= max.Y; y++) {
					for (int z = min.Z; z <= max.Z; z++) {
						for (int x = min.X; x <= max.X; x++) {
							// Grid indices times 8 give world positions, so the stored entries are
							// offsets from the requesting chunk, not chunk indices.
							keys.Add(new ChunkKey(new Vector3I(x * 8, y * 8, z * 8)));
						}
					}
				}
				// Sorted by UniqueHash of each offset key. results gets one array per level, in
				// GenerationLevels order, which matches GenerationLevelMapping.
				keys.Sort((a, b) => a.UniqueHash.CompareTo(b.UniqueHash));
				results.Add(keys.Select(x => x.Vector3I()).ToArray());
			}
			ChunkKeysPresorted = results.ToArray();
		}

		/// <summary>
		/// Returns the level after the given one, including the overrides set in the constructor;
		/// for the highest level, or a value that is not a level, it returns the default enum
		/// value.
		/// </summary>
		public static ChunkGenerationLevel Next(ChunkGenerationLevel generationLevel) {
			return NextGenerationLevel[(int)generationLevel];
		}

		public static ChunkGenerationLevel Previous(ChunkGenerationLevel generationLevel) {
			return PreviousGenerationLevel[(int)generationLevel];
		}

		/// <summary>
		/// level must be one of GenerationLevels; any other gives -1 from GenerationLevelMapping,
		/// and the array access throws. Keys are appended after whatever result already holds, in
		/// the offsets' hash order, shifted by the request's position. For example, the offset
		/// (-8,0,16) around a request at (80,0,40) yields (72,0,56). Capacity is grown once, up
		/// front.
		/// </summary>
		public static void GenerateChunkKeys(ChunkKey request, ChunkGenerationLevel level, Lyst<ChunkKey> result) {
			var needPos = request.Vector3I();
			var presorted = ChunkKeysPresorted[GenerationLevelMapping[(int)level]];
			result.EnsureCapacity(result.Count + presorted.Length);
			foreach(var relPos in presorted)
				result.Add(new ChunkKey(needPos.X + relPos.X, needPos.Y + relPos.Y, needPos.Z + relPos.Z));
		}

		/// <summary>
		/// Maps each member to the compact member of the same name; UnpackCompact is its inverse.
		/// Both throw ArgumentOutOfRangeException for anything not listed, so a new level needs a
		/// case in each.
		/// </summary>
		public static ChunkGenerationLevelCompact MakeCompact(ChunkGenerationLevel level) {
			switch (level) {
				case ChunkGenerationLevel.None:
					return ChunkGenerationLevelCompact.None;
				case ChunkGenerationLevel.Dummy1:
					return ChunkGenerationLevelCompact.Dummy1;
				case ChunkGenerationLevel.Dummy2:
					return ChunkGenerationLevelCompact.Dummy2;
				case ChunkGenerationLevel.Dummy3:
					return ChunkGenerationLevelCompact.Dummy3;
				case ChunkGenerationLevel.BaseTerrain:
					return ChunkGenerationLevelCompact.BaseTerrain;
				case ChunkGenerationLevel.Buildings:
					return ChunkGenerationLevelCompact.Buildings;
				case ChunkGenerationLevel.PostBuildings:
					return ChunkGenerationLevelCompact.PostBuildings;
				case ChunkGenerationLevel.Paths:
					return ChunkGenerationLevelCompact.Paths;
				case ChunkGenerationLevel.Trees:
					return ChunkGenerationLevelCompact.Trees;
				case ChunkGenerationLevel.PostTrees:
					return ChunkGenerationLevelCompact.PostTrees;
				case ChunkGenerationLevel.DeprecatedShrubs:
					return ChunkGenerationLevelCompact.DeprecatedShrubs;
				case ChunkGenerationLevel.Grassify:
					return ChunkGenerationLevelCompact.Grassify;
				case ChunkGenerationLevel.GroundDecoration:
					return ChunkGenerationLevelCompact.GroundDecoration;
				case ChunkGenerationLevel.Gatherables:
					return ChunkGenerationLevelCompact.Gatherables;
				case ChunkGenerationLevel.Generated:
					return ChunkGenerationLevelCompact.Generated;
				case ChunkGenerationLevel.RayLighted:
					return ChunkGenerationLevelCompact.RayLighted;
				case ChunkGenerationLevel.Lighted:
					return ChunkGenerationLevelCompact.Lighted;
				default:
					throw new ArgumentOutOfRangeException("level");
			}
		}

		public static ChunkGenerationLevel UnpackCompact(ChunkGenerationLevelCompact level) {
			switch (level) {
				case ChunkGenerationLevelCompact.None:
					return ChunkGenerationLevel.None;
				case ChunkGenerationLevelCompact.Dummy1:
					return ChunkGenerationLevel.Dummy1;
				case ChunkGenerationLevelCompact.Dummy2:
					return ChunkGenerationLevel.Dummy2;
				case ChunkGenerationLevelCompact.Dummy3:
					return ChunkGenerationLevel.Dummy3;
				case ChunkGenerationLevelCompact.BaseTerrain:
					return ChunkGenerationLevel.BaseTerrain;
				case ChunkGenerationLevelCompact.Buildings:
					return ChunkGenerationLevel.Buildings;
				case ChunkGenerationLevelCompact.PostBuildings:
					return ChunkGenerationLevel.PostBuildings;
				case ChunkGenerationLevelCompact.Paths:
					return ChunkGenerationLevel.Paths;
				case ChunkGenerationLevelCompact.Trees:
					return ChunkGenerationLevel.Trees;
				case ChunkGenerationLevelCompact.PostTrees:
					return ChunkGenerationLevel.PostTrees;
				case ChunkGenerationLevelCompact.DeprecatedShrubs:
					return ChunkGenerationLevel.DeprecatedShrubs;
				case ChunkGenerationLevelCompact.Grassify:
					return ChunkGenerationLevel.Grassify;
				case ChunkGenerationLevelCompact.GroundDecoration:
					return ChunkGenerationLevel.GroundDecoration;
				case ChunkGenerationLevelCompact.Gatherables:
					return ChunkGenerationLevel.Gatherables;
				case ChunkGenerationLevelCompact.Generated:
					return ChunkGenerationLevel.Generated;
				case ChunkGenerationLevelCompact.RayLighted:
					return ChunkGenerationLevel.RayLighted;
				case ChunkGenerationLevelCompact.Lighted:
					return ChunkGenerationLevel.Lighted;
				default:
					throw new ArgumentOutOfRangeException("level");
			}
		}
	}
}
