/*
 * Turns a gatherable component's configuration blob into typed settings for three kinds of
 * gathering: fishing, catching and harvesting. The constructor first reads three boolean flags. It
 * then parses each kind's sub-blob when present, filling in defaults such as all seasons, all
 * biomes and a full (0, 1) day-time window. A flag set without its sub-blob throws. A sub-blob
 * without its flag is still parsed and exposed. Fishing, Catching and Harvesting keep default
 * struct values when their blob is absent, so the Is methods report only the flags.
 */
using System;
using Plukit.Base;
using Dornenor.Logic;
using System.Collections.Generic;
using Dornenor.Tiles;
using Dornenor.WorldGen;

namespace Dornenor.Gatherables {
	public sealed class GatherableComponent {
		public enum FishSize {
			Small,
			Medium,
			Large,
			Legendary
		}
		/// <summary>
		/// Parsed case-insensitively from the "initialWorldGen" text, defaulting to "Chance"; a
		/// name matching no member makes Enum.Parse throw and aborts construction.
		/// </summary>
		public enum InitialSpawnOptions {
			Ignore,
			Chance,
			Always,
		}

		public struct FishableConfig {
			/// <summary>
			/// Key of the sub-blob holding fishing settings; the constructor also uses it in its
			/// missing-configuration message, and the other two config structs follow the same
			/// pattern.
			/// </summary>
			public static string KindCode() {
				return "fishable";
			}
			public FishSize Size { get; internal set; }
			public HashSet<string> SpawnsOn { get; internal set; }
			public Season Seasons { get; internal set; }
			/// <summary>
			/// Read from a "dayTimePeriod" blob, otherwise (0, 1).
			/// </summary>
			public Vector2F DayTimePeriod { get; internal set; }
			public HashSet<string> Weathers { get; internal set; }
			public HashSet<string> Festivals { get; internal set; }
			public HashSet<string> Quests { get; internal set; }
			public HashSet<string> Globals { get; internal set; }
			public HashSet<string> Totems { get; internal set; }
			/// <summary>
			/// Stored as the absolute value of the configured weight, default 1, so a configured
			/// -2.5 becomes 2.5.
			/// </summary>
			public float SpawnChanceWeight { get; internal set; }
		}

		public struct CatchableConfig {
			public static string KindCode() {
				return "catchable";
			}
			public string TileCode { get; internal set; }
			/// <summary>
			/// Holds 1 minus the configured "spawnChance": 0.25 is stored as 0.75, and the default
			/// of 1 is stored as 0.
			/// </summary>
			public double SpawnChance { get; internal set; }
			public double SpawnChanceWeight { get; internal set; }
			public HashSet<string> SpawnWeathers { get; internal set; }
			public HashSet<string> SpawnFestivals { get; internal set; }
			public HashSet<WorldGenConfiguration.BiomeType> SpawnBiomes { get; internal set; }
			public HashSet<string> SpawnCustomBiomes { get; internal set; }
			public HashSet<string> Globals { get; internal set; }
			public bool LeaveDuringOffWeather { get; internal set; }
			public bool AvoidBuildingArea { get; internal set; }
			public bool AvoidVillageArea { get; internal set; }
			public Season Seasons { get; internal set; }
			public InitialSpawnOptions InitialWorldGen { get; internal set; }
			/// <summary>
			/// Both dates stay null unless the catchable blob has "spawnStartDay"; when it does,
			/// both are set together.
			/// </summary>
			public DateTime? SpawnStartDate { get; internal set; }
			public DateTime? SpawnEndDate { get; internal set; }
			public string CatchTreasure { get; internal set; }
		}
		public struct HarvestableConfig {
			public static string KindCode() {
				return "harvestable";
			}
			public double SpawnChance { get; internal set; }
			public double SpawnChanceWeight { get; internal set; }
			public HashSet<string> SpawnWeathers { get; internal set; }
			public HashSet<string> SpawnFestivals { get; internal set; }
			public HashSet<WorldGenConfiguration.BiomeType> SpawnBiomes { get; internal set; }
			public bool AvoidBuildingArea { get; internal set; }
			public bool AvoidVillageArea { get; internal set; }
			public InitialSpawnOptions InitialWorldGen { get; internal set; }
		}
		private readonly bool _isHarvestable;
		private readonly bool _isFishable;
		private readonly bool _isCatchable;

		public FishableConfig Fishing { get; private set; }
		public CatchableConfig Catching { get; private set; }
		public HarvestableConfig Harvesting { get; private set; }

		/// <summary>
		/// Flags are read before any sub-blob so each else branch can throw when a kind is flagged
		/// but its settings are missing.
		/// </summary>
		public GatherableComponent(Blob config) {
			_isHarvestable = config.GetBool("isHarvestable", false);
			_isFishable = config.GetBool("isFishable", false);
			_isCatchable = config.GetBool("isCatchable", false);
			{
				if (config.Contains(FishableConfig.KindCode())) {
					var fish = config.GetBlob(FishableConfig.KindCode());

					FishSize size;
					// Case-insensitive match with fallback: "LARGE" gives Large, while an unknown
					// name such as "huge" gives Small.
					if (!Enum.TryParse(fish.GetString("size"), true, out size)) {
						size = FishSize.Small;
					}

					var spawnsOn = new HashSet<string>();
					foreach (var entry in fish.GetList("spawnsOn")) {
						spawnsOn.Add(entry.GetString());
					}

					// Season names are OR-ed into one flag value, so ["spring", "winter"] gives
					// Spring | Winter; if nothing is set, the Seasons default below widens None to
					// all four seasons.
					var seasons = Season.None;
					foreach (var entry in fish.FetchList("seasons")) {
						seasons |= SeasonHelper.FromString(entry.GetString());
					}

					Fishing = new FishableConfig {
						Size = size,
						SpawnsOn = spawnsOn,
						Seasons = seasons == Season.None ? Season.Spring | Season.Summer | Season.Autumn | Season.Winter : seasons,
						DayTimePeriod = fish.Contains("dayTimePeriod") ? fish.GetBlob("dayTimePeriod").GetVector2F() : new Vector2F(0, 1),
						Weathers = new HashSet<string>(fish.GetStringList("weathers")),
						Festivals = new HashSet<string>(fish.GetStringList("festivals")),
						Quests = new HashSet<string>(fish.GetStringList("quests")),
						Globals = new HashSet<string>(fish.GetStringList("globals")),
						Totems = new HashSet<string>(fish.GetStringList("totems")),
						SpawnChanceWeight = Math.Abs((float)fish.GetDouble("spawnChanceWeight", 1.0d))
					};
				} else if (_isFishable) {
					// Reached only when "isFishable" is true and the fishing sub-blob is absent.
					throw new Exception("Fishable component missing " + FishableConfig.KindCode() + " configuration.");
				}
			}
			{
				if (config.Contains(CatchableConfig.KindCode())) {
					var catchable = config.GetBlob(CatchableConfig.KindCode());


					var seasons = Season.None;
					foreach (var entry in catchable.FetchList("seasons")) {
						seasons |= SeasonHelper.FromString(entry.GetString());
					}

					var spawnBiomes = new HashSet<WorldGenConfiguration.BiomeType>();
					foreach (var spawnBiome in catchable.GetStringList("spawnBiomes")) {
						spawnBiomes.Add(WorldGenConfiguration.BiomeTypeHelper.FromString(spawnBiome));
					}
					// An empty or absent biome list means every BiomeType value is allowed.
					if (spawnBiomes.Count <= 0) {
						foreach (var b in (WorldGenConfiguration.BiomeType[])Enum.GetValues(typeof(WorldGenConfiguration.BiomeType))) {
							spawnBiomes.Add(b);
						}
					}

					DateTime? sd = null;
					DateTime? ed = null;
					if (catchable.Contains("spawnStartDay")) {
						int sday = (int)catchable.GetLong("spawnStartDay");
						int smonth = (int)catchable.GetLong("spawnStartMonth");
						// The years come from the clock at construction time, so yearly windows
						// are anchored to whatever year the component is built in.
						int syear = DateTime.Now.Year;
						int eday = (int)catchable.GetLong("spawnEndDay");
						int emonth = (int)catchable.GetLong("spawnEndMonth");
						int eyear = DateTime.Now.Year;
						// With spawnDateYearly false, the years come from startYear and endYear on
						// the catchable block.
						if (!catchable.GetBool("spawnDateYearly", true)) {
							syear = (int)catchable.GetLong("startYear");
							eyear = (int)catchable.GetLong("endYear");
						}
						// The DateTime constructor throws ArgumentOutOfRangeException for a day
						// that does not exist in that month and year, e.g. day 29 of month 2 in a
						// non-leap year.
						sd = new DateTime(syear, smonth, sday);
						ed = new DateTime(eyear, emonth, eday);
					}
					Catching = new CatchableConfig {
						TileCode = catchable.GetString("tile"),
						SpawnChance = 1.0 - catchable.GetDouble("spawnChance", 1.0f),
						SpawnChanceWeight = catchable.GetDouble("spawnChanceWeight", 0.0),
						SpawnWeathers = new HashSet<string>(catchable.GetStringList("spawnWeathers")),
						SpawnFestivals = new HashSet<string>(catchable.GetStringList("spawnFestivals")),
						SpawnBiomes = spawnBiomes,
						SpawnCustomBiomes = new HashSet<string>(catchable.GetStringList("spawnCustomBiomes")),
						Globals = new HashSet<string>(catchable.GetStringList("globals")),
						LeaveDuringOffWeather = catchable.GetBool("leaveDuringOffWeather", false),
						AvoidVillageArea = catchable.GetBool("avoidVillageArea", false),
						AvoidBuildingArea = catchable.GetBool("avoidBuildingArea", false),
						Seasons = seasons == Season.None ? Season.Spring | Season.Summer | Season.Autumn | Season.Winter : seasons,
						InitialWorldGen = (InitialSpawnOptions)Enum.Parse(typeof(InitialSpawnOptions), catchable.GetString("initialWorldGen", "Chance"), true),
						SpawnStartDate = sd,
						SpawnEndDate = ed,
						CatchTreasure = catchable.GetString("catchTreasure", ""),
					};
					// Runs after Catching is assigned so the lookup uses the parsed tile code; an
					// unknown code throws and no component is built.
					TileConfiguration _;
					if (!GameContext.TileDatabase.TryGetTileConfiguration(Catching.TileCode, out _)) {
						throw new Exception("Unable to find tile '" + Catching.TileCode + "' for catchable component.");
					}
				} else if (_isCatchable) {
					// Reached only when "isCatchable" is true and the catching sub-blob is absent.
					throw new Exception("Catchable component missing " + CatchableConfig.KindCode() + " configuration.");
				}
			}
			{
				if (config.Contains(HarvestableConfig.KindCode())) {
					var harvest = config.GetBlob(HarvestableConfig.KindCode());
					var spawnBiomes = new HashSet<WorldGenConfiguration.BiomeType>();
					foreach (var spawnBiome in harvest.GetStringList("spawnBiomes")) {
						spawnBiomes.Add(WorldGenConfiguration.BiomeTypeHelper.FromString(spawnBiome));
					}
					// Same fallback as for catchables: no listed biome means every biome.
					if (spawnBiomes.Count <= 0) {
						foreach (var b in (WorldGenConfiguration.BiomeType[])Enum.GetValues(typeof(WorldGenConfiguration.BiomeType))) {
							spawnBiomes.Add(b);
						}
					}
					// SpawnChance is kept as configured here, unlike Catching, which stores its
					// complement.
					Harvesting = new HarvestableConfig {
						SpawnChance = harvest.GetDouble("spawnChance"),
						SpawnChanceWeight = harvest.GetDouble("spawnChanceWeight", 0.0),
						SpawnWeathers = new HashSet<string>(harvest.GetStringList("spawnWeathers")),
						SpawnFestivals = new HashSet<string>(harvest.GetStringList("spawnFestivals")),
						SpawnBiomes = spawnBiomes,
						AvoidVillageArea = harvest.GetBool("avoidVillageArea", false),
						AvoidBuildingArea = harvest.GetBool("avoidBuildingArea", false),
						InitialWorldGen = (InitialSpawnOptions)Enum.Parse(typeof(InitialSpawnOptions), harvest.GetString("initialWorldGen", "Chance"), true),
					};
				} else if (_isHarvestable) {
					// Reached only when "isHarvestable" is true and the harvesting sub-blob is
					// absent.
					throw new Exception("Harvestable component missing " + HarvestableConfig.KindCode() + " configuration.");
				}
			}
		}
		/// <summary>
		/// Reflects only the "isHarvestable" flag, not whether Harvesting was parsed.
		/// </summary>
		public bool IsHarvestable() {
			return _isHarvestable;
		}
		public bool IsFishable() {
			return _isFishable;
		}
		public bool IsCatchable() {
			return _isCatchable;
		}
	}
}
