/*
 * Types for world generation: chunk generation stages in a sparse numbering and a compact
 * numbering, plus plain structs for the current day, spawn defaults and world metadata.
 */
using System;
using System.Reflection;
using Plukit.Base;
using Dornenor.Core;

namespace Dornenor.WorldGen {
	/// <summary>
	/// Stage values rise in declared order with gaps between stages; for example, Paths is 1300,
	/// Trees is 1400 and Lighted is 19999.
	/// </summary>
	[Obfuscation(Exclude = true)]
	public enum ChunkGenerationLevel {
		None = 0,
		Dummy1 = 1,
		Dummy2 = 2,
		Dummy3 = 3,
		BaseTerrain = 1000,
		Buildings = 1200,
		PostBuildings = 1250,
		Paths = 1300,
		Trees = 1400,
		PostTrees = 1450,
		DeprecatedShrubs = 1600,
		Grassify = 2000,
		GroundDecoration = 3000,
		Gatherables = 4000,
		Generated = 9999,
		RayLighted = 19990,
		Lighted = 19999
	}

	/// <summary>
	/// Holds the same members in the same order, renumbered one by one from zero to sixteen. For
	/// example, Generated is 9999 in the sparse enum and 14 here, so a plain cast between the two
	/// enums does not preserve meaning.
	/// </summary>
	public enum ChunkGenerationLevelCompact {
		None = 0,
		Dummy1 = 1,
		Dummy2 = 2,
		Dummy3 = 3,
		BaseTerrain = 4,
		Buildings = 5,
		PostBuildings = 6,
		Paths = 7,
		Trees = 8,
		PostTrees = 9,
		DeprecatedShrubs = 10,
		Grassify = 11,
		GroundDecoration = 12,
		Gatherables = 13,
		Generated = 14,
		RayLighted = 15,
		Lighted = 16
	}

	public struct DayView {
		public int CurrentDay;
		/// <summary>
		/// Stored as a plain int, separate from the Season flags enum.
		/// </summary>
		public int CurrentSeason;
		public string CurrentWeather;
		public string CurrentFestival;
	}

	public struct SpawnDefaults {
		public Vector3D SpawnLocation;
		public Heading SpawnHeading;
	}

	public struct WorldGenInfo {
		public string WorldGenVersion;
		public string WorldSeed;
		public float WorldSize;
		public int FarmCount;
		public string DornenorVersion;
		public DateTime CreationDate;
		public int FormatVersion;
		/// <summary>
		/// Integer two-dimensional offset of the world, kept alongside the seed and size.
		/// </summary>
		public Vector2I WorldOffset;
	}
}
