/*
 * Reads a lootable component's settings from a configuration blob and fills in defaults for absent
 * keys. The builder reports the kind code "lootable" and creates one LootableComponent for each
 * blob it is handed. Each property is set once in the constructor and cannot change afterwards.
 */
using System;
using Plukit.Base;
using Dornenor.Core;

namespace Dornenor.TileStates{
	public sealed class LootableComponentBuilder : IComponentBuilder{
		public static string KindCode{
			get{ return "lootable"; }
		}

		public string Kind(){
			return KindCode;
		}

		public object Instance(Blob config){
			return new LootableComponent(config);
		}

		public sealed class LootableComponent{
			public const int DefaultResetDays = 1;
			public const string DefaultNametagTranslation = "looting.loot";

			public bool IsTheft { get; private set; }
			public Vector2I PetalRange{ get; private set; }
			public string Treasure{ get; private set; }
			public string LootEffect{ get; private set; }
			public int DaysBeforeReset{ get; private set; }
			public bool LimitDailyUse { get; private set; }
			public int DailyUseLimit { get; private set; }
			public bool SingleUse { get; private set; }
			public string UsedTile { get; private set; }
			public string NametagTranslation { get; private set; }
			public bool RequiresTotem { get; private set; }

			public LootableComponent(Blob config){
				IsTheft = config.GetBool("isTheft", false);
				// When present, petalRange takes precedence over petals.
				if(config.Contains("petalRange")){
					PetalRange = config.GetBlob("petalRange").GetVector2I();
					// A reversed pair such as (5, 2) is swapped to (2, 5), so X never exceeds Y.
					if(PetalRange.X > PetalRange.Y)PetalRange = new Vector2I(PetalRange.Y, PetalRange.X);
				}else{
					// Without a range, a single petals count becomes a fixed range: petals 3 gives
					// (3, 3), and a missing key gives (0, 0).
					int val = (int)config.GetLong("petals", 0L);
					PetalRange = new Vector2I(val, val);
				}

				Treasure = config.GetString("treasure", null);
				LootEffect = config.GetString("lootEffect", null);
				DaysBeforeReset = (int)config.GetLong("daysBeforeReset", DefaultResetDays);
				// By default, daily use is limited to one use per day.
				LimitDailyUse = config.GetBool("limitDailyUse", true);
				DailyUseLimit = (int)config.GetLong("dailyUseLimit", 1L);
				SingleUse = config.GetBool("singleUse", false);
				UsedTile = config.GetString("usedTile", null);
				NametagTranslation = config.GetString("nametagTranslation", DefaultNametagTranslation);
				RequiresTotem = config.GetBool("requiresTotem", false);
			}
		}
	}
}
