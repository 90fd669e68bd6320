/*
 * Keeps a registry of merchant stalls keyed by stall location and persists it to a blob store
 * file, one child blob per location. The constructor restores entries when the stored version is
 * 4; otherwise it wipes the store and stamps version 4. RegisterMerchantStall and RemoveMerchant
 * keep the location map, the merchant entity id set and the stored blobs in step, flushing after
 * each change. Notify routes events by stall or sell-box location to the merchant entity.
 * PopulateMerchantStalls asks every registered stall to fill its merchant sites.
 */
using System;
using System.Collections.Generic;
using Plukit.Base;
using Dornenor.Behavior.Entities;
using Dornenor.Collections;
using Dornenor.Items;
using Dornenor.Logic;
using Dornenor.Merchants;
using Dornenor.TileStates;

namespace Dornenor.LivingWorld {
    internal sealed class MerchantManager {
        /// <summary>
        /// Backing store for merchantdata.bsdb. Each child blob is keyed by the stall location's
        /// string form, next to a top-level "version" entry.
        /// </summary>
        private readonly BlobBinding _persistenceBlob;
        /// <summary>
        /// Keyed by stall location only; sell-box locations are found by a linear scan in Notify.
        /// </summary>
        private readonly Dictionary<Vector3I, MerchantEntry> _merchants;
        /// <summary>
        /// Holds the merchant entity id of every entry that has one, for lookup by
        /// IsMerchantEntityRegistered.
        /// </summary>
        private readonly EntityIdSet _merchantEntities;

        private Timestep _step;

        public MerchantManager(Universe universe) {
            var fullPath = PathFacade.GetFullPath(PathFacade.Combine(GameContext.ContentLoader.LocalContentDirectory, "merchantdata.bsdb"));
            _persistenceBlob = ServerContext.BlobStorage.Fetch("merchantdata", fullPath);
            _merchants = new Dictionary<Vector3I, MerchantEntry>();
            _merchantEntities = new EntityIdSet();

            var blob = _persistenceBlob.Get();
            // Only version 4 data is read. Skipping non-blob entries also passes over the version
            // number itself.
            if (blob.GetLong("version", 0) == 0x04) {
                foreach (var entry in blob.KeyValueIteratable) {
                    if (entry.Value.Kind != BlobEntryKind.Blob) {
                        continue;
                    }
                    // A bad entry, including a duplicate location that makes Add throw, is logged
                    // and left out while the rest still load.
                    try {
                        var key = Vector3I.Parse(entry.Key);
                        var v = entry.Value.Blob();
                        var merchant = MerchantEntry.FromBlob(v);
                        _merchants.Add(key, merchant);
                        if (merchant.MerchantId.HasValue) _merchantEntities.Add(merchant.MerchantId.Value);
                    } catch (Exception e) {
                        Logger.LogException("Failed to restore merchant from storage", e);
                    }
                }
            } else {
                // Any other version, including a new file with none, deletes every stored key,
                // resets the version to 4 and saves it. Older data is discarded rather than
                // converted.
                foreach (var entry in blob.KeyValueIteratable) {
                    blob.Delete(entry.Key);
                }
                blob.SetLong("version", 0x04);
                _persistenceBlob.Flush();
            }
        }

        public void PopulateMerchantStalls(Universe universe) {
            foreach (var merchantEntry in _merchants) {
                var merchant = merchantEntry.Value;
                Entity merchantStall;
                universe.TryGetEntity(merchant.MerchantStallId, out merchantStall);
                // An entry whose stall entity is missing is logged and skipped but stays in the
                // map.
                if(merchantStall == null) {
                    Logger.WriteLine("Merchant box: " + merchant.MerchantStallId + " does not exist!");
                    continue;
                }
                var merchantLogic = merchantStall.Logic as MerchantDockTileStateEntityLogic;
                if(merchantLogic != null) {
                    merchantLogic.PopulateMerchantSites(universe);
                }
            }
            _persistenceBlob.Flush();
        }

        public void Notify(MerchantNotificationType args, Vector3I location, Entity player, Universe universe) {
            MerchantEntry merchant;
            if(!_merchants.TryGetValue(location, out merchant)) {
                // Falls back to matching the location against each entry's sell box, so a
                // notification at either the stall or its sell box reaches the same merchant.
                bool found = false;
                foreach(var entry in _merchants.Values) {
                    if(entry.SellBoxLocation != null && entry.SellBoxLocation == location) {
                        merchant = entry;
                        found = true;
                        break;
                    }
                }
                if(!found) return;
            }

            // A stall with no merchant, or whose merchant entity is not loaded, ignores the
            // notification.
            if(!merchant.MerchantId.HasValue) {
                return;
            }

            Entity merchantEntity;
            if(!universe.TryGetEntity(merchant.MerchantId.Value, out merchantEntity)) {
                return;
            }
            var merchantLogic = merchantEntity.Logic as MerchantEntityLogic;
            merchantLogic.Notify(args, player);
        }

        internal void Update(Timestep step) {
            _step = step;
        }

        /// <summary>
        /// Registers or re-registers the stall at stallLocation, replacing any earlier entry there.
        /// The earlier merchant entity is removed from the universe unless it is the same entity
        /// being registered now; merchant may be null for a stall with no merchant yet. The new
        /// entry is saved and flushed before the stall fills its merchant sites.
        /// </summary>
        public void RegisterMerchantStall(Entity merchant, MerchantDockTileStateEntityLogic tse, Vector3I stallLocation, Vector3I? sellBoxLocation, bool restored, Universe universe, MerchantDefinition definition) {
            Logger.WriteLine("Registering Merchant at: " + stallLocation);

            MerchantEntry entry;
            if(_merchants.ContainsKey(stallLocation)) {
                entry = _merchants[stallLocation];
                if(entry.MerchantId != null) {
                    Logger.WriteLine("Registered a merchant stall in a spot that had one before. Removing old merchant.");
                    entry = _merchants[stallLocation];
                    var mid = entry.MerchantId.Value;
                    if(merchant == null || mid != merchant.Id) {
                        universe.RemoveEntity(mid);
                        _merchantEntities.Remove(mid);
                    }
                }
            }

            EntityId? merchantEntityId = null;
            if(merchant != null) {
                merchantEntityId = merchant.Id;
                _merchantEntities.Add(merchantEntityId.Value);
            }

            entry = new MerchantEntry(tse.Entity.Id, merchantEntityId, sellBoxLocation, definition);
            _merchants[stallLocation] = entry;

            // Writes into the child blob for this location. Store clears a "merchantId" or
            // "sellBoxLocation" left from an earlier registration when the new entry lacks them.
            var blob = _persistenceBlob.Get().FetchBlob(stallLocation.ToString());
            entry.Store(blob);
            _persistenceBlob.Flush();

            tse.PopulateMerchantSites(universe);
        }

        /// <summary>
        /// Looks up by stall location only, so a sell-box location returns false.
        /// </summary>
        public bool GetMerchantDefinition(Vector3I stallLocation, out MerchantDefinition definition) {
            MerchantEntry merchant;
            if(!_merchants.TryGetValue(stallLocation, out merchant)) {
                definition = null;
                return false;
            }
            definition = merchant.Definition;
            return true;
        }

        public bool IsMerchantEntityRegistered(EntityId merchantEntityId) {
            return _merchantEntities.Contains(merchantEntityId);
        }

        /// <summary>
        /// Tears a stall down in a fixed order: first the merchant entity, then the stall tile and
        /// the sell-box tile, and finally the map entry, the id set and the stored blob.
        /// </summary>
        public void RemoveMerchant(Vector3I location, EntityUniverseFacade universe, bool ignoreUnbreakable) {
            MerchantEntry entry;
            if(!_merchants.TryGetValue(location, out entry)) {
                return;
            }

            if(entry.MerchantId.HasValue) {
                Entity merchantEntity;
                // A loaded merchant with merchant logic is expired through that logic; otherwise
                // its entity id is removed directly.
                if(universe.TryGetEntity(entry.MerchantId.Value, out merchantEntity) && merchantEntity.MerchantEntityLogic != null) {
                    Logger.WriteLine("Expiring merchant entity at: " + location);
                    merchantEntity.MerchantEntityLogic.Expire();
                } else {
                    Logger.WriteLine("Removing merchant entity at: " + location);
                    universe.RemoveEntity(entry.MerchantId.Value);
                }
            }

            // OverrideUnbreakable is added when ignoreUnbreakable is set, so the stall tiles can be
            // removed regardless of that restriction.
            var access = ignoreUnbreakable ? TileAccessFlags.OverrideUnbreakable | TileAccessFlags.SynchronousWait : TileAccessFlags.SynchronousWait;
            universe.RemoveTile(null, location, access, ChunkFetchKind.Synchronous, EntityId.NullEntityId);

            if(entry.SellBoxLocation.HasValue) {
                universe.RemoveTile(null, entry.SellBoxLocation.Value, access, ChunkFetchKind.Synchronous, EntityId.NullEntityId);
            }

            _merchants.Remove(location);
            if(entry.MerchantId.HasValue) _merchantEntities.Remove(entry.MerchantId.Value);
            _persistenceBlob.Get().Delete(location.ToString());
            _persistenceBlob.Flush();
        }

        /// <summary>
        /// A value type, so the map holds copies. Changing a looked-up entry does not change the
        /// stored one, which is why registration builds a new entry and assigns it back.
        /// </summary>
        private struct MerchantEntry {
            public EntityId MerchantStallId;
            public EntityId? MerchantId;
            public Vector3I? SellBoxLocation;
            public readonly MerchantDefinition Definition;

            public MerchantEntry(EntityId boxId, EntityId? merchantId, Vector3I? sellBoxLocation, MerchantDefinition definition) {
                MerchantStallId = boxId;
                MerchantId = merchantId;
                SellBoxLocation = sellBoxLocation;
                Definition = definition;
            }

            /// <summary>
            /// Writes the entry into the given child blob. stallId and merchantCode are always
            /// written; the optional fields are written only when present.
            /// </summary>
            public void Store(Blob blob) {
                blob.SetLong("stallId", MerchantStallId.Id);
                if(MerchantId.HasValue) blob.SetLong("merchantId", MerchantId.Value.Id);
                else if(blob.Contains("merchantId")) blob.Delete("merchantId");
                if(SellBoxLocation.HasValue) blob.FetchBlob("sellBoxLocation").SetVector3I(SellBoxLocation.Value);
                else if(blob.Contains("sellBoxLocation")) blob.Delete("sellBoxLocation");
                blob.SetString("merchantCode", Definition.Code);
            }

            /// <summary>
            /// Reverses Store: a missing optional key gives null, and the definition is looked up
            /// again from the merchant database by its stored code.
            /// </summary>
            public static MerchantEntry FromBlob(Blob blob) {
                Vector3I? sellBoxLocation = null;
                if(blob.Contains("sellBoxLocation")) {
                    sellBoxLocation = blob.GetBlob("sellBoxLocation").GetVector3I();
                }
                EntityId? mrerchantId = null;
                if(blob.Contains("merchantId")) mrerchantId = (EntityId)blob.GetLong("merchantId");
                return new MerchantEntry((EntityId) blob.GetLong("stallId"), mrerchantId, sellBoxLocation, GameContext.MerchantDatabase.Get(blob.GetString("merchantCode")));
            }
        }
    }
}
