/*
 * Loads every asset with the .totem extension into TotemConfiguration objects keyed by code. It
 * can optionally check their shop goods and tiles, and it answers lookups by code and by villager
 * arrival tier. TotemConfiguration reads a totem's region, per-tier requirement tables, shop goods
 * and flags from a blob. Each tier-indexed array has one entry per tier, filled from lists named
 * tier0, tier1 and so on. Requirement holds one requirement's count, quest gate and flags, and can
 * be stored to a blob and rebuilt from one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Plukit.Base;
using Dornenor.Collections;
using Dornenor.Core;
using Dornenor.Items.ItemComponents;
using Dornenor.Logic;
using Dornenor.Modding;
using Dornenor.Tiles;

namespace Dornenor.TileStates.Totems {
	public class TotemDatabase {
		/// <summary>
		/// Keyed by each configuration's Code, and filled only by Initialize.
		/// </summary>
		private readonly Dictionary<string, TotemConfiguration> _totems = new Dictionary<string, TotemConfiguration>();

		public void Dispose() {
		}

		public void Initialize(bool revalidate) {
			// Clearing first lets Initialize run again without duplicate-key failures from earlier
			// loads.
			_totems.Clear();
			var totems = GameContext.AssetBundleManager.FindByExtension(".totem");

			foreach (var assetName in totems) {
				try {
					Blob blob = BlobResourceLoader.FetchBlob(GameContext.Resources, assetName);
					TotemConfiguration config = new TotemConfiguration(blob);
					// The blob is freed once the configuration has read it, so TotemConfiguration
					// must copy every value out in its constructor.
					Blob.Deallocate(ref blob);
					// A second totem with the same code makes Add throw, and the catch below
					// reports that failure against this asset.
					_totems.Add(config.Code, config);

					if (revalidate) {
						// ShopGoods holds one dictionary per tier that maps a dock to (treasure
						// code, count) pairs. Every treasure code must pass ValidateSellable.
						foreach (var item in config.ShopGoods) {
							foreach (var set in item) {
								foreach (var pair in set.Value) {
									GameContext.TreasureDatabase.ValidateSellable(pair.A);
								}
							}
						}
						var totemTile = GameContext.TileDatabase.GetTileForTotem(config.Code);
						// The totem's tile must carry a PricingComponent; if it has none, loading
						// stops.
						if (!totemTile.Components.Contains<PricingComponent>()) {
							throw new System.Exception("All totems need to have a pricing component since they can be bought if they're lost! " + config.Code);
						}
					}
				}
				catch (Exception freakingOut) {
					// Any failure while loading or checking a totem, including the checks above,
					// is rethrown with the asset name attached.
					throw new ContentBuildException("Exception while processing totem: ", assetName, freakingOut);
				}
			}
		}

		public TotemConfiguration GetTotemConfiguration(string code) {
			TotemConfiguration config;
			if (_totems.TryGetValue(code, out config)) {
				return config;
			}
			// Throws when the code is unknown; TryGetTotemConfiguration is the form that does not
			// throw.
			throw new Exception("No totem configuration found for code: " + code);
		}

		public bool TryGetTotemConfiguration(string code, out TotemConfiguration config) {
			return _totems.TryGetValue(code, out config);
		}

		/// <summary>
		/// Fills the caller's dictionary with one set for each arrival tier other than None, then
		/// adds each totem code to the set for its tier. Totems with tier None are left out. The
		/// dictionary must not already hold any of those tiers, because Add throws on a repeated
		/// key.
		/// </summary>
		public void GetTotemVillagerTiers(Dictionary<ArrivalTier, HashSet<string>> villagerTiers) {
			foreach(ArrivalTier tier in Enum.GetValues(typeof(ArrivalTier))) {
				if (tier == ArrivalTier.None) continue;
				villagerTiers.Add(tier, new HashSet<string>());
			}
			foreach(var kvp in _totems) {
				if (kvp.Value.VillagerArrivalTier != ArrivalTier.None)
					villagerTiers[kvp.Value.VillagerArrivalTier].Add(kvp.Key);
			}
		}
	}
}

namespace Dornenor.TileStates.Totems {
	public class TotemConfiguration {
		public TotemConfiguration(Blob data) {
			Code = data.GetString("code");
			Region = data.GetBlob("region").GetVector3I();
			if (data.Contains("centreOffset")) {
				CentreOffset = data.GetBlob("centreOffset").GetVector3I();
			} else {
				CentreOffset = Vector3I.Zero;
			}
			// Tiers sets the size of every per-tier array below. With tiers 3, the lists tier0,
			// tier1 and tier2 are read from each requirement blob.
			Tiers = (int)data.GetLong("tiers");

			CategoryRequirements = new Dictionary<string, Requirement>[Tiers];

			var requiredCategoriesBlob = data.FetchBlob("requiredCategories");

			for (int i = 0; i < Tiers; i++) {
				CategoryRequirements[i] = new Dictionary<string, Requirement>();
				foreach (var requirement in requiredCategoriesBlob.FetchList("tier" + i)) {
					var reqBlob = requirement.Blob();
					// Keyed by category name; a repeated category within one tier makes Add throw.
					// Count defaults to 0, the quest gate to empty and RequirePlaced to false.
					CategoryRequirements[i].Add(
							reqBlob.GetString("category"),
							new Requirement(
									(int)reqBlob.GetLong("count", 0),
									reqBlob.GetString("questGate", ""),
									reqBlob.GetBool("requirePlaced", false)));
				}
			}

			ObjectRequirements = new Dictionary<string, Requirement>[Tiers];

			var requiredObjectsBlob = data.FetchBlob("requiredObjects");

			for (int i = 0; i < Tiers; i++) {
				ObjectRequirements[i] = new Dictionary<string, Requirement>();
				foreach (var requirement in requiredObjectsBlob.FetchList("tier" + i)) {
					var reqBlob = requirement.Blob();
					// Same layout as the category table, but keyed by object code.
					ObjectRequirements[i].Add(
							reqBlob.GetString("code"),
							new Requirement(
									(int)reqBlob.GetLong("count", 0),
									reqBlob.GetString("questGate", ""),
									reqBlob.GetBool("requirePlaced", false)));
				}
			}

			BuildingRequirements = new Dictionary<string, Requirement>[Tiers];
			var requiredBuildingsBlob = data.FetchBlob("requiredBuildings");

			for (int i = 0; i < Tiers; i++) {
				BuildingRequirements[i] = new Dictionary<string, Requirement>();
				foreach (var requirement in requiredBuildingsBlob.FetchList("tier" + i)) {
					var reqBlob = requirement.Blob();
					// For buildings, the Count field holds the building's required tier, read from
					// the tier key, and RequirePlaced is always false.
					BuildingRequirements[i].Add(
							reqBlob.GetString("code"),
							new Requirement(
									(int)reqBlob.GetLong("tier"),
									reqBlob.GetString("questGate", ""),
									false));
				}
			}
			TilesToIgnore = new HashSet<string>();
			var tilesToIgnore = data.FetchList("tilesToIgnore");
			foreach (var tileCode in tilesToIgnore) {
				TilesToIgnore.Add(tileCode.GetString());
			}


			ShopGoods = new Dictionary<string, Pair<string, int>[]>[Tiers];
			var shopGoodsBlob = data.FetchBlob("shopGoods");

			for (int i = 0; i < Tiers; i++) {
				ShopGoods[i] = new Dictionary<string, Pair<string, int>[]>();
				foreach (var shopDockBlob in shopGoodsBlob.FetchList("tier" + i)) {
					var blob = shopDockBlob.Blob();
					var shopDock = blob.GetString("dock");
					// Each shop dock maps to its treasures as (code, count) pairs, with count 1
					// when it is omitted. A dock repeated within one tier makes Add throw.
					var treasures = blob.GetList("treasures").Select(x => {
						var goodBlob = x.Blob();
						return new Pair<string, int>(goodBlob.GetString("code"), (int)goodBlob.GetLong("count", 1));
					}).ToArray();
					ShopGoods[i].Add(shopDock, treasures);
				}
			}

			RequiresRoof = data.GetBool("requiresRoof", false);
			VillagerSpawner = data.GetString("villagerSpawner", "");
			ShowOnMap = data.GetBool("showOnMap", false);
			NoOverlap = data.GetBool("noOverlap", false);
			DontOverlapAny = data.GetBool("dontOverlapAny", false);
			IsFestivalTotem = data.GetBool("isFestivalTotem", false);
			WarningNotification = data.GetString("warningNotification", "");
			ScanForUnbreakables = data.GetBool("scanForUnbreakables", false);
			if (data.Contains("villagerArrivalTier")) {
				// Parsed case-insensitively. A name that matches no ArrivalTier makes Enum.Parse
				// throw, and an absent key leaves the tier as None.
				VillagerArrivalTier = (ArrivalTier) Enum.Parse(typeof(ArrivalTier),
						data.GetString("villagerArrivalTier", "None"), true);
			} else {
				VillagerArrivalTier = ArrivalTier.None;
			}
			IsPlayerHome = data.GetBool("isPlayerHome", false);
			AwayFromTown = data.GetBool("awayFromTown", false);
			NotTown = data.GetBool("notTown", false);
			Version = (int) data.GetLong("version", 0);
			TotemBreakable = data.GetBool("totemBreakable", false);
			AreaProtection = data.GetBool("areaProtection", false);
			MinimumTierToSpawnVillager = (int)data.GetLong("minimumTierToSpawnVillager", 0);
			// The other flags default to false, but this one defaults to true.
			CountTilesInDocks = data.GetBool("countTilesInDocks", true);
		}

		public string Code {
			get;
			private set;
		}

		public Vector3I Region {
			get;
			private set;
		}

		public Vector3I CentreOffset {
			get;
			private set;
		}

		public int Tiers {
			get;
			private set;
		}

		public ArrivalTier VillagerArrivalTier {
			get;
			private set;
		}

		public Dictionary<string, Requirement>[] CategoryRequirements {
			get;
			private set;
		}

		public Dictionary<string, Requirement>[] ObjectRequirements {
			get;
			private set;
		}

		public Dictionary<string, Requirement>[] BuildingRequirements {
			get;
			private set;
		}

		public Dictionary<string, Pair<string, int>[]>[] ShopGoods {
			get;
			private set;
		}

		public bool RequiresRoof {
			get;
			private set;
		}

		public string VillagerSpawner {
			get;
			private set;
		}

		public int MinimumTierToSpawnVillager {
			get;
			private set;
		}

		public bool ShowOnMap {
			get;
			private set;
		}

		public bool NoOverlap {
			get;
			private set;
		}

		public bool DontOverlapAny {
			get;
			private set;
		}

		public bool IsFestivalTotem {
			get;
			private set;
		}

		public string WarningNotification {
			get;
			private set;
		}

		public bool ScanForUnbreakables {
			get;
			private set;
		}

		public bool IsPlayerHome {
			get;
			private set;
		}

		public int Version {
			get;
			private set;
		}

		public bool AwayFromTown {
			get;
			private set;
		}

		public bool NotTown {
			get;
			private set;
		}

		public bool TotemBreakable {
			get;
			private set;
		}

		public bool AreaProtection {
			get;
			private set;
		}

		public HashSet<string> TilesToIgnore {
			get;
			private set;
		}

		public bool CountTilesInDocks {
			get;
			private set;
		}
		
		public struct Requirement {
			public int Count;
			public string QuestGate;
			public bool HideName;
			public bool RequirePlaced;

			/// <summary>
			/// The three-argument form leaves HideName false.
			/// </summary>
			public Requirement(int count, string questGate, bool requirePlaced) : this(count, questGate, false, requirePlaced) {
			}

			public Requirement(int count, string questGate, bool hideName, bool requirePlaced) {
				Count = count;
				QuestGate = questGate;
				HideName = hideName;
				RequirePlaced = requirePlaced;
			}

			/// <summary>
			/// Writes the hideName argument rather than the HideName field, so FromBlob returns
			/// whatever value the caller passed here.
			/// </summary>
			public void Store(Blob blob, bool hideName) {
				blob.SetLong("count", Count);
				blob.SetString("questGate", QuestGate);
				blob.SetBool("hideName", hideName);
				blob.SetBool("requirePlaced", RequirePlaced);
			}

			/// <summary>
			/// Reverses Store; only count has an explicit default, 0.
			/// </summary>
			public static Requirement FromBlob(Blob blob) {
				return new Requirement(
						(int)blob.GetLong("count", 0L),
						blob.GetString("questGate"),
						blob.GetBool("hideName"),
						blob.GetBool("requirePlaced"));
			}
		}
	}
}
