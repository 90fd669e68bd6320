/*
 * Runs the server-side state of a merchant dock tile, whose dock sites are all buy-from sites.
 * Construct registers the merchant recorded for the tile, and PopulateMerchantSites restocks the
 * sites from the merchant's treasure pools. PostUpdate follows the tile and tears down both
 * merchant and entity once the tile changes.
 */
using Plukit.Base;
using Dornenor.Docks;
using Dornenor.Items;
using Dornenor.Logic;
using Dornenor.Merchants;
using Dornenor.Player;
using Dornenor.Tiles;
using Dornenor.TileStates.Docks;

namespace Dornenor.TileStates {
	public sealed class MerchantDockTileStateEntityLogic : DockTileStateEntityLogic {
		bool _firstRun = true;

		public MerchantDockTileStateEntityLogic(Entity entity) : base(entity) {
		    RenderBillboards = false;
		}

        public override void Store() {
            _blob.SetBool("firstRun", _firstRun);
            base.Store();
        }
        protected override void AddSite(DockSiteConfiguration site) {
            // Each site gets an id made of the entity id and its index in _dockSites, so the order
            // sites are added fixes their ids.
            _dockSites.Add(new MerchantBuyFromSite(Entity, new DockSiteId(Entity.Id, _dockSites.Count), site, true));
        }

        protected override void DropItemsInStorageBlob(int count, Blob blob,
            EntityUniverseFacade facade) {
		}

		public override void Restore() {
            _firstRun = _blob.GetBool("firstRun");
            base.Restore();
		}

        public override void Construct(Blob arguments, EntityUniverseFacade entityUniverseFacade) {
            base.Construct(arguments, entityUniverseFacade);

			Blob tileBlob;
			// Stops when the tile has no merchantData record or when this entity was restored, so
			// only freshly constructed docks register a merchant.
			if (!ServerContext.TileBlobDatabase.TryGet("merchantData", Location, out tileBlob) || Restored) {
                return;
            }

			var merchantCode = tileBlob.GetString("merchantCode", "");
			if (string.IsNullOrEmpty(merchantCode)) {
				return;
			}

			var merchant = GameContext.MerchantDatabase.Get(merchantCode);
			entityUniverseFacade.RegisterMerchant(merchant, null, this, Location, null, false);

			// The record is removed once used, so a later construction at this location registers
			// no merchant from it.
			ServerContext.TileBlobDatabase.Remove("merchantData", Location);
        }

        public override void StorePersistenceData(Blob data) {
            base.StorePersistenceData(data);
        }

        public override void PostUpdate(Timestep timestep, EntityUniverseFacade universe) {
		    if (_firstRun && !Restored) _firstRun = false;
			Tile tile;
			if (!universe.ReadTile(Location, TileAccessFlags.None, ChunkFetchKind.LivingWorld, EntityId.NullEntityId, out tile)) {
                return;
            }

            Vector3F offset;
            universe.TileOffset(tile, Location, TileAccessFlags.None, ChunkFetchKind.LivingWorld, EntityId.NullEntityId, out offset);
            BottomCentre = _configuration.TileCenterBottom(Location, Variant) + offset.ToVector3D();

            if (_prevLookedAt != _lookedAt) {
			    NeedsStore();
			}

			// A matching tile means the dock still stands. Otherwise the entity is finished, its
			// merchant unregistered and the entity removed at once, with no linger wait.
			if (tile.Configuration == _configuration) {
                return;
            }

			Done = true;
			_linger = default(Timestep);

			universe.RemoveMerchant(Location, true);
			universe.RemoveEntity(Entity.Id);
		}

        public void PopulateMerchantSites(EntityUniverseFacade universe) {
            // Restocking always starts from emptied sites with buyback reset, even when no
            // merchant definition exists for this location.
            ClearMerchantInventory(universe);
            MerchantDefinition def;

			if (!universe.GetMerchantDefinition(Location, out def)) {
                return;
            }

			var season = def.IgnoreSeasonality ? Season.None : SeasonHelper.FromInt(universe.DayNightCycle().GetSeason());

            var count = 0;

            if (!def.TreasurePools.IsNullOrEmpty()) {
                foreach (var entry in def.TreasurePools) {
                    // Each pool keyed by a site name fills that one site with a single unique item
                    // biased by season; keys naming no site are skipped.
                    var site = _dockSites.Find(x => x.Config.SiteName == entry.Key);
                    if (site == null) {
                        continue;
                    }
                    var pool = entry.Value;
                    site.AddToDock(null, GameContext.TreasureDatabase.SpawnBiasedUnique(pool, 1, season).First());
                    ++count;
                }
            }

            if (count >= _dockSites.Count || def.TreasurePool == null) {
                return;
            }

            // Worked case: 5 sites, 2 filled from named pools, so total is 3. If SpawnUnique
            // returns only 2 stacks, one default stack is added and the list shuffled, so the gap
            // lands on a random site.
            var total = _dockSites.Count - count;

            var used = GameContext.TreasureDatabase.SpawnUnique(def.TreasurePool, total, season);
            if (used.Count < total) {
                while (used.Count < total) used.Add(default(ItemStack));
                used.Shuffle(GameContext.RandomSource);
            }

            var i = 0;
			foreach (var site in _dockSites) {
                // Sites filled from named pools are no longer empty and are skipped; the rest take
                // stacks in list order.
                if (site.IsEmpty() && i < used.Count) site.AddToDock(null, used[i++]);
            }
        }

        public void ClearMerchantInventory(EntityUniverseFacade facade) {
            foreach (var dockSite in _dockSites) {
                var site = dockSite as MerchantBuyFromSite;
                if (site == null) {
                    continue;
                }
                site.EmptyWithoutExploding(facade);
                site.ResetBuyback();
            }
        }

        public override bool SuppressInteractVerb(Entity interacter) {
            return true;
        }

        public override string UndockVerb() {
			return "controlHint.verb.Buy";
        }
    }
}
