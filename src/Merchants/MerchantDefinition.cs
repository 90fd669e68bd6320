/*
 * Parses one merchant blob into read-only settings. It needs a code and a stall tile; the stall
 * offset and treasure pools, the sell box, the merchant character and the VIP section are
 * optional, and absent parts are left null or zero. Validate then resolves every named pool, tile
 * and dialogue against the game's treasure, tile and dialogue databases.
 */
using System;
using System.Collections.Generic;
using Dornenor.Player;
using Plukit.Base;
using Dornenor.Core;
using Dornenor.Utilities;

namespace Dornenor.Merchants {
	public class MerchantDefinition {
		public string Code { get; private set; }

		public string Stall { get; private set; }
		public Vector3I StallOffset { get; private set; }
		public string TreasurePool { get; private set; }
		public Dictionary<string, string> TreasurePools { get; private set; }

		public string SellBox { get; private set; }
		public Vector3I SellBoxOffset { get; private set; }

		public string MerchantName { get; private set; }
		public Vector3D MerchantOffset { get; private set; }
		public CharacterOutfit Outfit { get; private set; }
		public string Dialogue { get; private set; }
		public string GenericDialogue { get; private set; }

		public string VIPMerchantTile { get; private set; }
		public string VIPMerchantGlobal { get; private set; }
		public float VIPMerchantWeighting { get; private set; }

		public bool IgnoreBuyableCheck { get; private set; }
		public bool IgnoreSeasonality { get; private set; }

		public MerchantDefinition(Blob blob) {
			this.Code = blob.GetString("code");

			var stall = blob.GetBlob("stall");
			this.TreasurePool = stall.GetString("treasurePool", null);
			this.Stall = stall.GetString("tile");
			this.IgnoreSeasonality = stall.GetBool("ignoreSeasonality", false);
			// The offset defaults to zero, and the exact value {0,0,2} is rejected.
			if (stall.Contains("offset")) {
				this.StallOffset = stall.GetBlob("offset").GetVector3I();
				if (this.StallOffset == new Vector3I(0, 0, 2)) {
					throw new Exception("Can't have a merchant with a stall offset of {0,0,2}.");
				}
			} else {
				this.StallOffset = Vector3I.Zero;
			}
			// TreasurePools stays null when the stall has no treasurePools entry, and callers test
			// for that. An entry whose value is not a blob is logged and skipped; each kept entry
			// maps its key to its pool string.
			if (stall.Contains("treasurePools")) {
				this.TreasurePools = new Dictionary<string, string>();
				var treasurePools = stall.GetBlob("treasurePools");
				var treasureKeyValues = treasurePools.KeyValueIteratable;
				if (treasureKeyValues.Count > 0)
					foreach (var entry in treasureKeyValues) {
						Blob t = null;
						try {
							t = entry.Value.Blob();
						} catch (Exception e) {
							Logger.LogCriticalException("Error processing treasure pool (invalid blob format): " + entry.Key, e);
							continue;
						}
						var pool = t.GetString("pool");						
						this.TreasurePools.Add(entry.Key, pool);
					}
			} else {
				this.TreasurePools = null;
			}

			// A sell box needs both a tile and an offset. Without the section SellBox is null, and
			// Validate then skips its tile check.
			if (blob.Contains("sellBox")) {
				var box = blob.GetBlob("sellBox");
				this.SellBox = box.GetString("tile");
				this.SellBoxOffset = box.GetBlob("offset").GetVector3I();
			} else {
				this.SellBox = null;
				this.SellBoxOffset = default(Vector3I);
			}

			// Without a merchant section the character fields are cleared. GenericDialogue is not
			// assigned there and keeps its default null, so Validate skips both dialogue checks.
			if (blob.Contains("merchant")) {
				var person = blob.GetBlob("merchant");
				this.MerchantName = person.GetString("name");
				this.MerchantOffset = person.GetBlob("offset").GetVector3D();
				this.Outfit = CharacterOutfit.FromBlob(person.FetchBlob("outfit"));
				this.Dialogue = person.GetString("dialogue");
				this.GenericDialogue = person.GetString("genericDialogue");
			} else {
				this.MerchantName = null;
				this.MerchantOffset = default(Vector3D);
				this.Outfit = null;
				this.Dialogue = null;
			}

			// Without a vip section VIPMerchantTile stays null, so MerchantDatabase leaves this
			// merchant out of its VIP list. The weighting defaults to 1.0 and global to an empty
			// string.
			if (blob.Contains("vip")) {
				var vip = blob.GetBlob("vip");
				this.VIPMerchantTile = vip.GetString("merchantTile");
				this.VIPMerchantGlobal = vip.GetString("global", "");
				this.VIPMerchantWeighting = (float)vip.GetDouble("weighting", 1.0);
			}

			// Defaults to true for VIP merchants and false otherwise, unless the blob sets it.
			this.IgnoreBuyableCheck = blob.GetBool("ignoreBuyableCheck", !string.IsNullOrEmpty(this.VIPMerchantTile));
		}

		/// <summary>
		/// Each check throws with the merchant code on the first missing reference, so only the
		/// first problem is reported.
		/// </summary>
		public void Validate() {
			Treasures.TreasureDatabase.TreasurePool treasGen;
			if (!GameContext.TreasureDatabase.TryGetPool(this.TreasurePool, out treasGen)) {
				throw new Exception("Non-existent treasurePool " + this.TreasurePool + " in merchant " + this.Code);
			}

			if (this.TreasurePools != null)
				foreach (var stallTreasure in this.TreasurePools) {
					Treasures.TreasureDatabase.TreasurePool t;
					if (!GameContext.TreasureDatabase.TryGetPool(stallTreasure.Value, out t)) {
						throw new Exception("Non-existent stall treasurePool " + stallTreasure.Value + " in merchant " + this.Code);
					}
				}

			Tiles.TileConfiguration c;
			if (!GameContext.TileDatabase.TryGetTileConfiguration(this.Stall, out c)) {
				throw new Exception("Non-existent stall tile " + this.Stall + " in merchant " + this.Code);
			}

			if (this.SellBox != null) {
				if (!GameContext.TileDatabase.TryGetTileConfiguration(this.SellBox, out c)) {
					throw new Exception("Non-existent sell box tile " + this.SellBox + " in merchant " + this.Code);
				}
			}

			if (this.Dialogue != null) {
				Behavior.Conversation.DialogueSpecification d;
				if (!GameContext.DialogueDatabase.TryGetDialogue(this.Dialogue, out d)) {
					throw new Exception("Non-existent dialogue " + this.Dialogue + " in merchant " + this.Code);
				}
			}

			if (this.GenericDialogue != null) {
				Behavior.Conversation.DialogueSpecification g;
				if (!GameContext.DialogueDatabase.TryGetDialogue(this.GenericDialogue, out g)) {
					throw new Exception("Non-existent generic dialogue " + this.GenericDialogue + " in merchant " + this.Code);
				}
			}
		}
	}
}
