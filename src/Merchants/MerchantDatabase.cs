/*
 * Loads every .merchant asset into a dictionary keyed by merchant code, and keeps the merchants
 * with a VIP tile in a weighted list for random selection. Initialize parses the files and can
 * check that their treasure pools are sellable. Validate then checks each definition's references,
 * and Get and GetRandomVIP serve lookups.
 */
using System;
using System.Collections.Generic;
using Plukit.Base;
using Dornenor.Core;
using Dornenor.Modding;
using Dornenor.Utilities;

namespace Dornenor.Merchants {
	public class MerchantDatabase {
		private readonly Dictionary<string, MerchantDefinition> _merchants = new Dictionary<string, MerchantDefinition>();
		private readonly List<WeightedEntry<MerchantDefinition>> _vipMerchants = new List<WeightedEntry<MerchantDefinition>>();

		public void Dispose() {
		}

		public void Initialize(bool revalidate) {
			_merchants.Clear();
			var files = GameContext.AssetBundleManager.FindByExtension(".merchant");
			foreach (var file in files) {
				try {
					var blob = BlobResourceLoader.FetchBlob(GameContext.Resources, file);
					var msc = new MerchantDefinition(blob);
					Blob.Deallocate(ref blob);

					// Add throws on a repeated code, which surfaces as a ContentBuildException
					// naming the file.
					_merchants.Add(msc.Code, msc);
					if (!string.IsNullOrEmpty(msc.VIPMerchantTile)) {
						_vipMerchants.Add(new WeightedEntry<MerchantDefinition>(msc, msc.VIPMerchantWeighting));
					}
					if (revalidate) {
						// Sellability is checked only when revalidating and only when the
						// definition does not set IgnoreBuyableCheck.
						if (!string.IsNullOrEmpty(msc.TreasurePool) && !msc.IgnoreBuyableCheck) {
							GameContext.TreasureDatabase.ValidateSellable(msc.TreasurePool);
						}
						if (msc.TreasurePools != null && !msc.IgnoreBuyableCheck) {
							foreach (var stallTreasure in msc.TreasurePools) {
								GameContext.TreasureDatabase.ValidateSellable(stallTreasure.Value);
							}
						}
					}

				} catch (Exception e) {
					throw new ContentBuildException("Exception while processing merchant file: ", file, e);
				}
			}
		}

		public void Validate() {
			foreach (var kvp in _merchants) {
				try {
					kvp.Value.Validate();
				} catch (Exception e) {
					throw new ContentBuildException("Exception while validating merchant file with code: ", kvp.Key, e);
				}
			}
		}

		public MerchantDefinition Get(string code) {
			MerchantDefinition content;
			if (!_merchants.TryGetValue(code, out content)) {
				throw new KeyNotFoundException("Unknown merchant code: " + code);
			}
			return content;
		}

		public MerchantDefinition GetRandomVIP() {
			// Each entry's VIPMerchantWeighting is used as its weight in the pick.
			return _vipMerchants.PickRandomBiased(GameContext.RandomSource);
		}
	}
}
