/*
 * Keeps the server-side state of one village: its villagers, its totems (indexed three ways), tile
 * objects placed for quests, arrival quests, random visitors, postmen, a nightly VIP merchant,
 * deferred script commands and timed resets of offmap structures. The constructor binds a
 * persistence blob, and Initialize loads the config resources and the stored state into the
 * in-memory collections. After that, Update runs each tick: it saves live villagers, purges
 * expired ones, applies requested totem and quest-entity saves and flushes the blob. Other callers
 * drive the slower passes: residence checks, round-robin pathing, quest expiry, deferred commands
 * and the nightly visitor update. Spawning goes either through a spawner tile placed in the world
 * or through a SpawnNpc director event whose data carries the keys SpawnNpcRequested reads.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Plukit.Base;
using Dornenor.Collections;
using Dornenor.Core;
using Dornenor.Items;
using Dornenor.Logic;
using Dornenor.Mail;
using Dornenor.Merchants;
using Dornenor.Notifications;
using Dornenor.Player;
using Dornenor.Tiles;
using Dornenor.TileStates;
using Dornenor.TileStates.Totems;
using Dornenor.Sky;
using Dornenor.WorldGen.Structures;
using Dornenor.Behavior.Entities;
using Dornenor.Behavior.Unlocks;
using Dornenor.Mail.MailComponents;
using Dornenor.Festivals;

namespace Dornenor.Behavior {
    /// <summary>
    /// Holds the in-memory indexes (villagers by id and by entity; totems as a list, by code and by
    /// id; quest entities) and mirrors them into one persistence blob. Dirty flags such as
    /// _saveTotems let callers ask for a write, which the next Update performs.
    /// </summary>
    public class Village : IDisposable {
        /// <summary>
        /// Each new villager gets a fresh random Guid, so the ids made in TotemInteract and
        /// SpawnNpcRequested do not depend on any counter stored in the blob.
        /// </summary>
        private static VillagerId AllocNewNpcId() {
            return new VillagerId(Guid.NewGuid());
        }

        public VillageId Id;
        /// <summary>
        /// Set in TotemInteract to the floored position of the totem entity that was interacted
        /// with.
        /// </summary>
        public Vector3I VillageTotem;
        public WaypointManager WaypointManager;
        /// <summary>
        /// Supplies the UniverseFacade that this class uses for every world read, tile placement,
        /// mail and day lookup.
        /// </summary>
        public VillageDirector VillageDirector;

        /// <summary>
        /// Home totem code of the villager whose arrival quest is open, or empty when none is open.
        /// SpawnNpcRequested, TotemInteract and Initialize clear it when a villager with that home
        /// code appears.
        /// </summary>
        public string ActiveVillagerArrivalQuest { get; private set; }
        /// <summary>
        /// Day on which the last arrival quest was completed. Initialize defaults it to -3 when
        /// nothing is stored, and the arrival checks pull it back to today when it lies in the
        /// future.
        /// </summary>
        public int LastVillagerArrivalQuest { get; private set; }
        public bool CirahnaSaved { get; private set; }
        /// <summary>
        /// Initialize replaces this with an empty list; TrySpawnSpecial checks its count before it
        /// picks a region from it.
        /// </summary>
        public Lyst<Vector3I> ForestedRegions { get; private set; }
        public Lyst<Vector3I> MineRegions { get; private set; }
        public int GatherableBump { get; private set; }

        /// <summary>
        /// Primary villager index. _villagersByEntityId must hold the same villagers keyed by their
        /// bound entity, so each add or remove here is paired with one there (TotemInteract,
        /// SpawnNpcRequested, Initialize, Update).
        /// </summary>
        private readonly Dictionary<VillagerId, Villager> _villagers = new Dictionary<VillagerId, Villager>();
        private readonly EntityIdMap<Villager> _villagersByEntityId = new EntityIdMap<Villager>();
        /// <summary>
        /// Scratch list filled while Update enumerates _villagers. Removal is done afterwards
        /// because changing a Dictionary while it is being enumerated throws
        /// InvalidOperationException.
        /// </summary>
        private readonly Lyst<Villager> _expiredVillagers = new Lyst<Villager>();
        /// <summary>
        /// Ids of villagers currently marked as quest givers. A mark can outlive its quest until
        /// the next CheckAndExpireVillagerQuests call, and SaveActiveQuestRecord persists the set
        /// under recentQuests.
        /// </summary>
        private readonly HashSet<VillagerId> _currentQuestGivers = new HashSet<VillagerId>();
        /// <summary>
        /// Reused scratch list for PickAndMarkRandomQuestGivers and
        /// PickRandomOtherVillagerWithNoQuest; each call clears it first.
        /// </summary>
        private readonly List<Villager> _potentialQuestGivers = new List<Villager>();

        /// <summary>
        /// Pairs of pet code and entity id. Update rewrites them on every tick as numbered child
        /// blobs with a count, and Initialize also accepts a flat layout that maps each code to an
        /// id.
        /// </summary>
        public Lyst<KeyValuePair<string, EntityId>> npcPets = new Lyst<KeyValuePair<string, EntityId>>();

        /// <summary>
        /// _totems, _totemsByCode and _totemsById index the same Totem objects. RegisterTotem,
        /// RemoveTotem, Initialize and the renewal loop in Update keep the three in step, and
        /// SaveTotems persists the totems in list order.
        /// </summary>
        private readonly List<Totem> _totems = new List<Totem>();
        /// <summary>
        /// _claimedTotems and _shopTotems are scratch lists, rebuilt on each call to
        /// PickRandomClaimedTotem or TryGetRandomShopTotem.
        /// </summary>
        private readonly List<Totem> _claimedTotems = new List<Totem>();
        private readonly List<Totem> _shopTotems = new List<Totem>();
        private readonly Dictionary<string, List<Totem>> _totemsByCode = new Dictionary<string, List<Totem>>();
        private readonly Dictionary<EntityId, Totem> _totemsById = new Dictionary<EntityId, Totem>();
        /// <summary>
        /// Totems handed in through EnqueueExpiredTotemForRenewal. Update drains this queue and
        /// drops each totem from all three indexes.
        /// </summary>
        private readonly Queue<Totem> _totemsForRenewal = new Queue<Totem>();
        /// <summary>
        /// Entity ids of tile objects placed or registered for quests. The query methods prune
        /// stale ids as they go, and writes are requested through the _saveQuestEntities flag.
        /// </summary>
        private readonly EntityIdSet _questEntities = new EntityIdSet();
        /// <summary>
        /// Totem codes passed to RegisterBuildingAsExisted. This class only ever adds codes to the
        /// set.
        /// </summary>
        private readonly HashSet<string> _existedBuildings = new HashSet<string>();

        /// <summary>
        /// Refilled by CheckTotemResidences. NotifyPlayers walks this list, so a notification
        /// reaches the players that were found at the most recent residence check.
        /// </summary>
        private readonly Lyst<Entity> _players = new Lyst<Entity>();

        /// <summary>
        /// For each arrival tier, the home totem codes still eligible for an arrival quest.
        /// Initialize loads them from the totem database, then removes the codes already used by
        /// the active quest or by stored villagers.
        /// </summary>
        private readonly Dictionary<ArrivalTier, HashSet<string>> _villagerOptions = new Dictionary<ArrivalTier, HashSet<string>>();

        /// <summary>
        /// Named flags set through the setGlobal deferred command or SetGlobalBool. They gate the
        /// postman, VIP merchant choice and offmap reset notices, and Update writes each one to the
        /// globals blob on every tick.
        /// </summary>
        public Dictionary<string, bool> Globals = new Dictionary<string, bool>();
        /// <summary>
        /// Queue of command arrays whose first element names the command. HandleDeferredCommands
        /// runs them, and Update persists the queue under deferred2.
        /// </summary>
        public Queue<string[]> Deferred = new Queue<string[]>();

        /// <summary>
        /// Totem codes from criticalVillageBuildings.config, kept in file order.
        /// GetHighestPriorityMissingTotem treats that order as priority.
        /// </summary>
        private string[] _criticalVillageBuildings;
        /// <summary>
        /// Minimum number of days between arrival quests for each tier, read from
        /// villagerPools.config in Initialize.
        /// </summary>
        private int _earlyArrivalInterval;
        private int _midArrivalInterval;
        private int _lateArrivalInterval;
        /// <summary>
        /// Dirty flags that Update reads and resets. Update then calls SaveTotems or
        /// SaveQuestEntities once per tick, however many requests came in.
        /// </summary>
        private bool _saveTotems;
        private bool _saveQuestEntities;
        /// <summary>
        /// All persisted village state lives under this binding's root blob. Update flushes it at
        /// the end of each call.
        /// </summary>
        private BlobBinding _persistenceBlob;

        /// <summary>
        /// Round-robin order used by UpdatePathing. The null id is pushed as a sentinel to mark
        /// where one pass over the queue ends.
        /// </summary>
        private readonly Queue<VillagerId> _pathingIdSequence = new Queue<VillagerId>();
        /// <summary>
        /// Scratch set that lets UpdatePathing find villagers missing from the queue with one
        /// lookup each.
        /// </summary>
        private readonly HashSet<VillagerId> _pathingIdSequenceTemp = new HashSet<VillagerId>();
        /// <summary>
        /// Caps how many villager pathing updates one UpdatePathing call performs; Prepare runs at
        /// the start of each call and Check before each update.
        /// </summary>
        private readonly LoopLimiter _pathingUpdateLimiter = new LoopLimiter(2, 10000000);

        /// <summary>
        /// Next quest id to hand out. AllocateQuestID writes the incremented value back to the blob
        /// straight away.
        /// </summary>
        private long _questIDSource;

        /// <summary>
        /// Step of the last ScanTotems call. Update scans again once more than five seconds have
        /// passed since then.
        /// </summary>
        private Timestep _lastTotemScan;

        /// <summary>
        /// Loaded from the villager definition database on first use by RandomVisitorArrivals, and
        /// fetched again while the list is empty.
        /// </summary>
        private Lyst<VillagerDefinition> randomVisitorDefinitions = new Lyst<VillagerDefinition>();
        /// <summary>
        /// Codes of the random visitors now in town; activeRandomVisitorArrivalDay holds the day
        /// each one arrived, and StoreRandomVisitors saves both.
        /// </summary>
        private readonly Lyst<string> activeRandomVisitors = new Lyst<string>();
        /// <summary>
        /// Code and day of the most recent postman visit. A day of -1 means no postman has come
        /// yet, which makes PostmanVisitNightUpdate skip its waiting rule.
        /// </summary>
        private string _lastPostman = "";
        private int _lastPostman_day = -1;
        private readonly Dictionary<string, int> activeRandomVisitorArrivalDay = new Dictionary<string, int>();
        /// <summary>
        /// When set through SetForcedVIPmerchant, RandomVIPMerchant uses this merchant code instead
        /// of a random pick.
        /// </summary>
        private string _spawnSpecificMerchant;
        /// <summary>
        /// The VIP placed last night, together with the tile position and variant used to place it.
        /// These are kept so the next night can recompute where its stall is and remove it.
        /// </summary>
        private MerchantDefinition _currentVIPMerchant;
        private Vector3I _currentVIPMerchantLocation;
        private uint _currentVIPMerchantVariant;

        public ShippingUnlockDatabase UnlockDatabase = new ShippingUnlockDatabase();

        /// <summary>
        /// One reset tracker per offmap template code. The constructor builds them, and each one is
        /// updated at the end of every Update.
        /// </summary>
        private readonly Dictionary<string, OffmapReset> _offmapTemplates = new Dictionary<string, OffmapReset>();

        public bool ShouldUpdateClientWeather = false;

        /// <summary>
        /// Fetches the persistence blob named "village" from a .bsdb file in the local content
        /// directory, and creates an OffmapReset for each template; Dictionary.Add throws if two
        /// templates share a code. Loading the stored state is left to Initialize.
        /// </summary>
        public Village(VillageDirector villageDirector) {
            WaypointManager = new WaypointManager(this);
            VillageDirector = villageDirector;
            string name = "village";
            string blobPath = PathFacade.GetFullPath(PathFacade.Combine(GameContext.ContentLoader.LocalContentDirectory, (name + ".bsdb")));
            this._persistenceBlob = ServerContext.BlobStorage.Fetch(name, blobPath);

            foreach (OffmapTemplate template in ServerContext.StructureDatabase.GetAllOffmapTemplates()) {
                _offmapTemplates.Add(template.Code, new OffmapReset(template));
            }
        }

        /// <summary>
        /// Only drops the reference to the persistence binding; it does not flush the blob.
        /// </summary>
        public void Dispose() {
            _persistenceBlob = null;
        }

        /// <summary>
        /// Asks each totem to rescan if it needs to, and raises the totem save flag when any scan
        /// ran so that the next Update saves totems. It also records the step used for the
        /// five-second rescan check in Update.
        /// </summary>
        public void ScanTotems(Timestep step) {
            for (var i = 0; i < _totems.Count; ++i) {
                var totem = _totems[i];
                if (totem.HandleScanIfRequired(VillageDirector.UniverseFacade)) {
                    _saveTotems = true;
                }
            }
            _lastTotemScan = step;
        }

        /// <summary>
        /// Per-tick driver. It updates and saves the villagers, purges expired ones, rescans
        /// totems, renews queued totems, runs requested saves, updates waypoints, writes the
        /// arrival, global, deferred and pet state, flushes the blob and finally steps the offmap
        /// resets.
        /// </summary>
        public void Update(Timestep step) {
            // Each live villager is stored right after its update, so its blob holds the latest
            // state before the flush below.
            foreach (var pair in _villagers) {
                pair.Value.Update(VillageDirector.UniverseFacade, step);
                if (pair.Value.Expired) {
                    _expiredVillagers.Add(pair.Value);
                } else {
                    this.SaveVillager(pair.Value);
                }
            }

            // Expired villagers are removed only after the enumeration above ends. Each one loses
            // its stored blob, both index entries and any quest-giver mark before Expire is called
            // on it.
            while (_expiredVillagers.Count > 0) {
                var expired = _expiredVillagers.Pop();
                this._persistenceBlob.Get().GetBlob("villagers").Delete(expired.IdStr);
                _villagers.Remove(expired.Id);
                _villagersByEntityId.Remove(expired.EntityId);
                _currentQuestGivers.Remove(expired.Id);
                expired.Expire();
            }

            // Example: after a scan at second 10, the next automatic scan happens on the first
            // tick after second 15. TotemNightTransitionUpdate also scans and resets this timer.
            if (step > _lastTotemScan + TimeSpan.FromSeconds(5)) {
                this.ScanTotems(step);
            }

            // The flag is set before the queue is drained, so SaveTotems runs this tick, after the
            // renewed totems have left _totems.
            if (this._totemsForRenewal.Count > 0) {
                _saveTotems = true;
            }
            while (this._totemsForRenewal.Count > 0) {
                var p = this._totemsForRenewal.Dequeue();
                // The tile-state entity at the totem's location is fetched before the local Totem
                // record is dropped from _totems, _totemsByCode and _totemsById.
                VillageDirector.UniverseFacade.FetchTileStateEntityLogic(p.Location(), TileAccessFlags.None, ChunkFetchKind.LivingWorld, EntityId.NullEntityId);
                _totems.Remove(p);
                var totemTypes = _totemsByCode[p.Configuration.Code];
                totemTypes.Remove(p);
                _totemsById.Remove(p.ID);

                // Free claimed villager
                if (p.Claimed())
                {
                    var villager = this._villagers[p.ClaimedBy];
                    villager.ClearHomeTotem();
                }
                // Null-out reference to Totem so .Net Framework can do its job.
                p.DisposeCaches();
            }

            if (_saveTotems) {
                _saveTotems = false;
                SaveTotems();
            }

            if (_saveQuestEntities) {
                _saveQuestEntities = false;
                SaveQuestEntities();
            }

            
            // Waypoint upkeep runs before the writes below, and each of those values is written on
            // every tick, not only when it changes.
            WaypointManager.Update(step, VillageDirector.UniverseFacade);
            _persistenceBlob.Get().FetchBlob("villagerArrival").SetString("active", this.ActiveVillagerArrivalQuest);
            _persistenceBlob.Get().FetchBlob("villagerArrival").SetLong("lastComplete", this.LastVillagerArrivalQuest);
            _persistenceBlob.Get().SetBool("cirahnaSaved", this.CirahnaSaved);
            var globals = _persistenceBlob.Get().FetchBlob("globals");
            foreach (var pair in Globals) {
                globals.SetBool(pair.Key, pair.Value);
            }

            // Each deferred command becomes child blob "0", "1" and so on, holding its strings
            // under "0", "1" and so on plus its own count. Example: two queued commands, when four
            // were stored before, write children 0 and 1, delete 2 and 3, and set count to 2.
            var deferred = _persistenceBlob.Get().FetchBlob("deferred2");
            int i = 0;
            foreach (var d in Deferred) {
                var blob = deferred.FetchBlob(IntegerStrings.ToString(i++));
                for (var j = 0; j < d.Length; j++) {
                    blob.SetString(IntegerStrings.ToString(j), d[j]);
                }
                blob.SetLong("count", d.Length);
            }
            // When no count has been stored yet, the number of keys in the blob is used as the
            // upper bound for deleting leftover children.
            var max = deferred.GetLong("count", deferred.KeyValueIteratable.Count);
            for (int j = i; j < max; ++j) {
                deferred.Delete(IntegerStrings.ToString(j));
            }
            deferred.SetLong("count", Deferred.Count);

            // Pets use the same numbered-child layout, with a code and an entity id per entry, and
            // the same trimming of leftover children.
            var pets = _persistenceBlob.Get().FetchBlob("npcPets");
            i = 0;
            foreach (var d in npcPets) {
                var blob = pets.FetchBlob(IntegerStrings.ToString(i++));
                blob.SetString("code", d.Key);
                blob.SetLong("id", d.Value.Id);
            }
            max = pets.GetLong("count", pets.KeyValueIteratable.Count);
            for (int j = i; j < max; ++j) {
                pets.Delete(IntegerStrings.ToString(j));
            }
            pets.SetLong("count", npcPets.Count);
            // This flush commits every write made during this tick, including the villager and
            // totem saves above.
            _persistenceBlob.Flush();

            // Each offmap template checks its reset schedule after the blob has been flushed.
            foreach (var pair in _offmapTemplates) pair.Value.Update(VillageDirector.UniverseFacade, this, step);
        }

        /// <summary>
        /// Gives villagers pathing updates in round-robin order across calls, doing only as much
        /// work per call as _pathingUpdateLimiter allows.
        /// </summary>
        public void UpdatePathing(Timestep step) {
            // The null sentinel marks the end of one rotation. Ids ahead of it are dequeued and
            // put back only if their villager still exists, so removed villagers drop out while
            // the rest keep their order.
            _pathingIdSequence.Enqueue(VillagerId.NullVillagerId);
            for (;;) {
                var id = _pathingIdSequence.Dequeue();
                if (id.IsNull()) {
                    break;
                } else if (_villagers.ContainsKey(id)) {
                    _pathingIdSequence.Enqueue(id);
                }
            }

            // Unequal counts mean some villagers are not queued yet. Because the rotation above
            // drops stale ids and additions skip ids already queued, equal counts mean the queue
            // holds exactly the current villagers.
            if (_pathingIdSequence.Count != _villagers.Count) {
                _pathingIdSequenceTemp.AddAll(_pathingIdSequence);
                foreach (var pair in _villagers) {
                    if (!_pathingIdSequenceTemp.Contains(pair.Key)) {
                        _pathingIdSequence.Enqueue(pair.Key);
                    }
                }
                _pathingIdSequenceTemp.Clear();
            }

            var todo = _pathingIdSequence.Count;

            _pathingUpdateLimiter.Prepare();
            while (_pathingUpdateLimiter.Check()) {
                if (todo <= 0) {
                    break;
                }
                todo--;

                var id = _pathingIdSequence.Dequeue();
                Villager villager;
                if (_villagers.TryGetValue(id, out villager)) {
                    _pathingIdSequence.Enqueue(id);
                    villager.UpdatePathing(step);
                }
            }
        }

        /// <summary>
        /// Residence pass. Villagers without a valid home are asked to leave, or are expired if
        /// they are already leaving. Every remaining villager is sent home. With a valid airship
        /// landing, each unclaimed totem that has a spawner spawns a new villager at the landing,
        /// and then special spawns are tried.
        /// </summary>
        public void CheckTotemResidences(Timestep step) {
            VillageDirector.UniverseFacade.GetPlayers(_players);
            var i = 0;
            Totem airshipLanding;
            var validAirshipLanding = TryGetValidAirshipLanding(out airshipLanding);

            foreach (var pair in _villagers) {
                // Villagers whose personality cannot leave town are skipped, as are villagers with
                // no home totem code that are not quest villagers.
                if (!pair.Value.Definition.Personality.CanLeaveTown) {
                    continue;
                }

                if (pair.Value.Definition.HomeTotemCode.IsNullOrEmpty() && !pair.Value.Definition.QuestVillager) {
                    continue;
                }

                // A festival host is exempt. Otherwise a missing or invalid home counts as
                // homeless. A homeless villager already flagged PreparingToLeaveTown is expired
                // when an airship landing is valid. If not, and it is neither a random visitor nor
                // a quest villager, it is asked to PrepareToLeaveTown.
                if (!VillageDirector.UniverseFacade.IsFestivalHost(pair.Value) && (pair.Value.HomeTotem == null || !pair.Value.HomeTotem.Valid())) {
                    if (pair.Value.PreparingToLeaveTown & validAirshipLanding) {
                        if (pair.Value.HomeTotem != null) {
                            //Restore the villager's home so they are not pushed out of tow when totem is restored.
                            List<Totem> homeTotems;
                            if (this._totemsByCode.TryGetValue(pair.Value.Definition.HomeTotemCode, out homeTotems)) {
                                foreach (var totem in homeTotems) {
                                    if (totem.ClaimedBy == pair.Value.Id) {
                                        totem.Claim(VillagerId.NullVillagerId);
                                        break;
                                    }
                                }
                            }

                            
                        }
                        // Update collects villagers whose Expired flag is set and deletes their
                        // stored blob and index entries on its next call.
                        pair.Value.Expired = true;
                        if (!pair.Value.Definition.QuestVillager) {
                            // Each notification in this pass gets a later step than the one before
                            // it through the i counter, so several departures do not share a time.
                            var notification = GameContext.NotificationDatabase.CreateNotificationFromCode("dornenor.notifications.villagerLeftTown", step + (i++ * 1000000), NotificationParams.CreateFromTranslation(pair.Value.NameCode), true);
                            NotifyPlayers(notification);
                        }
                    } else if (!this.activeRandomVisitors.Contains(pair.Value.Definition.Code) && !pair.Value.Definition.QuestVillager) {
                        pair.Value.PrepareToLeaveTown();
                    }

                } else {

                    // A valid home, or being a festival host, cancels a departure that is in
                    // progress.
                    pair.Value.CancelLeavingTown();

                }
            }

            foreach (var pair in _villagers) {
                if (!pair.Value.Expired) pair.Value.ReturnHome();
            }

            if (validAirshipLanding) {
                foreach (var totem in _totems) {
                    // Totems claimed by a living villager are skipped. A claim that points to a
                    // villager id no longer in _villagers is cleared, so the totem can host a new
                    // villager.
                    if (totem.Claimed()) {
                        if (_villagers.ContainsKey(totem.ClaimedBy)) {
                            continue;
                        }
                        Logger.WriteLine("Did the villager claimed by this totem disappear?");
                        totem.Claim(VillagerId.NullVillagerId);
                    }

                    // Only valid totems whose configuration names a villager spawner, and whose
                    // tier reaches MinimumTierToSpawnVillager, lead to a spawn. The spawner tile
                    // is placed inside the airship landing, not inside this totem.
                    if (totem.Configuration.VillagerSpawner.IsNullOrEmpty() || !totem.Valid() || totem.GetTier() < totem.Configuration.MinimumTierToSpawnVillager) {
                        continue;
                    }

                    TrySpawnVillagerAtTotem(airshipLanding, totem.Configuration.VillagerSpawner);
                }
            }

            // Special spawns are tried whether or not the landing is valid; TrySpawnSpecial picks
            // other locations when it is not.
            TrySpawnSpecials(airshipLanding, validAirshipLanding);
        }

        /// <summary>
        /// Shows the notification to the players collected by the last CheckTotemResidences call;
        /// players without a PlayerEntityLogic are skipped.
        /// </summary>
        public void NotifyPlayers(Notification notification) {
            foreach (var player in _players) {
                var logic = player.PlayerEntityLogic;
                if (logic != null) logic.ShowNotification(notification);
            }
        }

        public void TrySpawnSpecials(Totem airshipLanding, bool validAirshipLanding) {
            foreach (var definition in ServerContext.VillagerDefinitionDatabase.SpecialSpawns) {
                this.TrySpawnSpecial(definition, airshipLanding, validAirshipLanding);
            }
        }

        /// <summary>
        /// Does nothing if a non-expired villager with the same Name exists; otherwise the
        /// definition's RestrictedSpawnComponent must allow the spawn. Location order: a valid
        /// totem of SpawnTotem, then a random forested region when SpawnInForest is set and regions
        /// exist, then the airship landing when it is valid, then a random totem when a spawner
        /// tile is named. Each branch uses the spawner tile when one is named, otherwise a direct
        /// spawn event with the definition code. On success the component's mail, if any, is sent
        /// to all players.
        /// </summary>
        public bool TrySpawnSpecial(VillagerDefinition villager, Totem airshipLanding, bool validAirshipLanding) {
            var present = false;
            foreach (var test in this._villagers) {
                if (test.Value.Expired) {
                    continue;
                }
                if (test.Value.Definition.Name == villager.Name) {
                    present = true;
                    break;
                }
            }
            if (present) {
                return false;
            }

            var success = false;
            var spawner = villager.Components.Get<RestrictedSpawnComponent>();
            if (spawner.CanSpawn(this,VillageDirector.UniverseFacade)) {
                // When SpawnTotem is set but no valid totem of that code exists, success stays
                // false and no other location is tried.
                if (!spawner.SpawnTotem.IsNullOrEmpty()) {
                    Totem target;
                    if (this.TryGetValidTotemOfType(spawner.SpawnTotem, out target)) {
                        if (!spawner.Spawner.IsNullOrEmpty()) {
                            success = this.TrySpawnVillagerAtTotem(target, spawner.Spawner);
                        } else {
                            var blob = BlobAllocator.Blob(true);
                            blob.SetString("code", villager.Code);
                            success = this.TrySpawnVillagerWithoutSpawner(target, blob);
                        }
                    }
                } else if (spawner.SpawnInForest && this.ForestedRegions.Count > 0) {
                    if (!spawner.Spawner.IsNullOrEmpty()) {
                        success = this.TrySpawnVillagerAtPoint(this.ForestedRegions[GameContext.RandomSource.Next(this.ForestedRegions.Count)], spawner.Spawner);
                    } else {
                        var blob = BlobAllocator.Blob(true);
                        blob.SetString("code", villager.Code);
                        success = this.TrySpawnVillagerAtPointWithoutSpawner(this.ForestedRegions[GameContext.RandomSource.Next(this.ForestedRegions.Count)], blob);
                    }
                } else if (validAirshipLanding) {
                    if (!spawner.Spawner.IsNullOrEmpty()) {
                        success = this.TrySpawnVillagerAtTotem(airshipLanding, spawner.Spawner);
                    } else {
                        var blob = BlobAllocator.Blob(true);
                        blob.SetString("code", villager.Code);
                        success = this.TrySpawnVillagerWithoutSpawner(airshipLanding, blob);
                    }
                } else if (!spawner.Spawner.IsNullOrEmpty()) {
                    success = this.TrySpawnVillagerAtTotem(this.PickRandomTotem(), spawner.Spawner);
                }

                if (success) {
                    if (!spawner.Mail.IsNullOrEmpty()) {
                        var mail = GameContext.MailDatabase.CreateMail(spawner.Mail);
                        VillageDirector.UniverseFacade.SendMailToAll(mail, true);
                    }

                }
            }
            
            return success;
        }


        /// <summary>
        /// Places a spawner tile at an exact point, but only if the point currently reads as the
        /// sky tile and the server allows the placement. Both checks and the placement wait
        /// synchronously for the chunk.
        /// </summary>
        public bool TrySpawnVillagerAtPoint(Vector3I pos, string spawner) {
            Tile tile;
            if (!this.VillageDirector.UniverseFacade.ReadTile(pos, TileAccessFlags.SynchronousWait, ChunkFetchKind.Synchronous, EntityId.NullEntityId, out tile) || tile.Configuration.Code != Constants.SkyCode) {
                return false;
            }

            var configuration = GameContext.TileDatabase.GetTileConfiguration(spawner);
            var spawnerTile = configuration.MakeTile();
            if (!this.VillageDirector.UniverseFacade.CanServerPlaceTile(pos, spawnerTile, TileAccessFlags.SynchronousWait, ChunkFetchKind.Synchronous, EntityId.NullEntityId)) {
                return false;
            }

            Console.WriteLine("Placing villager tile: " + spawner);
            this.VillageDirector.UniverseFacade.ServerPlaceTile(pos, spawnerTile, TileAccessFlags.SynchronousWait, ChunkFetchKind.Synchronous, EntityId.NullEntityId);
            return true;
        }

        /// <summary>
        /// Places the named spawner tile at a random object point inside the totem, with up to
        /// three attempts. An attempt is skipped when the tile cannot be read, is not open, or
        /// refuses the placement. An unknown spawner code throws instead of returning false.
        /// </summary>
        public bool TrySpawnVillagerAtTotem(Totem totem, string spawner) {
            TileConfiguration configuration;
            if (!GameContext.TileDatabase.TryGetTileConfiguration(spawner, out configuration)) {
                throw new Exception("Invalid spawner tile code provided to TrySpawnVillagerAtTotem: " + spawner);
            }

            var spawnerTile = configuration.MakeTile();

            for(int i = 0; i<3; i++) {


                PathWalkTarget target;
                Waypoint waypoint;
                if (totem.TryPickRandomObjectPointWithinTotem(VillageDirector.UniverseFacade, out target, out waypoint)) {
                    Tile tile;
                    if (!this.VillageDirector.UniverseFacade.ReadTile(target.Position, TileAccessFlags.SynchronousWait, ChunkFetchKind.Synchronous, EntityId.NullEntityId, out tile) || !tile.Configuration.Open) {
                        Logger.WriteLine("Failed to read tile when placing the villager tile: " + spawner);
                        continue;
                    }
                    if (!this.VillageDirector.UniverseFacade.CanServerPlaceTile(target.Position, spawnerTile, TileAccessFlags.SynchronousWait, ChunkFetchKind.Synchronous, EntityId.NullEntityId)) {
                        Logger.WriteLine("Failed to see if server can place the villager tile: " + spawner);
                        continue;
                    }
                
                    Logger.WriteLine("Placing villager tile: " + spawner);
                    this.VillageDirector.UniverseFacade.ServerPlaceTile(target.Position, spawnerTile, TileAccessFlags.SynchronousWait, ChunkFetchKind.Synchronous, EntityId.NullEntityId);
                    return true;
                }
                
            }
            Logger.WriteLine("Failed to find a spot for villager tile: " + spawner);
            return false;
        }

        /// <summary>
        /// Spawns a definition directly by adding a SpawnNpc event whose blob carries the code and
        /// position keys that SpawnNpcRequested reads; true means the event was added. Up to three
        /// points are tried, and an exception while picking a point or building the blob only moves
        /// on to the next try.
        /// </summary>
        public bool TrySpawnVillagerAtTotem(Totem totem, VillagerDefinition definition) {
            for(int i = 0; i<3; i++) { 
                PathWalkTarget target;
                Waypoint waypoint;
                try {
                    if (totem.TryPickRandomObjectPointWithinTotem(VillageDirector.UniverseFacade, out target, out waypoint)) {
                        var v = target.Position.ToVector3D();
                        // The point is moved by half a unit in X and Z and 2.2 units up, placing
                        // the spawn above the centre of the chosen block rather than at its
                        // corner.
                        v += new Vector3D(0.5, 2.2, 0.5);
                        var villager = BlobAllocator.Blob(true);
                        villager.SetString("code", definition.Code);
                        villager.FetchBlob("position").SetVector3D(v);

                        ServerContext.DirectorFacade.AddEvent(EntityId.NullEntityId, EntityId.NullEntityId, EntityId.NullEntityId, DirectorFacade.DirectorFacadeEventKind.SpawnNpc, villager);

                        return true;
                    }
                } catch {
                    Logger.WriteLine("Failed to spawn villager at spot withing totem. Trying another.");
                }
            }

            Logger.WriteLine("Failed to find a spot for villager: " + definition);
            return false;
        }

        /// <summary>
        /// Looks up the offmap template, resolves the marker to a world position through the
        /// world-gen info and spawns the definition there. It returns false only when the template
        /// code is unknown.
        /// </summary>
        public bool TrySpawnVillagerAtOffmapMarker(IDirectorUniverseFacade facade, VillagerDefinition villagerDefinition, string offmapString, StructureTemplate.Marker marker) {
            OffmapTemplate template;

            if (!ServerContext.StructureDatabase.TryGetOffmapTemplate(offmapString, out template)) {
                return false;
            }

            var p = template.GetLocation(facade.GetWorldGenInfo(), marker);

            var villager = BlobAllocator.Blob(true);
            villager.SetString("code", villagerDefinition.Code);
            return TrySpawnVillagerAtPointWithoutSpawner(p, villager);

        }
        /// <summary>
        /// Adds 2.2 to Y with no X or Z centring, and returns true as soon as the SpawnNpc event is
        /// added. The caller's blob is used as the event data.
        /// </summary>
        public bool TrySpawnVillagerAtPointWithoutSpawner(Vector3I pos, Blob villager) {

            var v = pos.ToVector3D();
            v += new Vector3D(0, 2.2, 0);
            villager.FetchBlob("position").SetVector3D(v);
            ServerContext.DirectorFacade.AddEvent(EntityId.NullEntityId, EntityId.NullEntityId, EntityId.NullEntityId, DirectorFacade.DirectorFacadeEventKind.SpawnNpc, villager);

            return true;
        }

        /// <summary>
        /// Falls back to the totem's own location when no object point can be picked, so this path
        /// returns true whenever it is reached. Unlike the other direct spawns, it passes the totem
        /// id with the event.
        /// </summary>
        public bool TrySpawnVillagerWithoutSpawner(Totem airshipLanding, Blob villager) {
            PathWalkTarget target;
            Waypoint waypoint;
            Vector3D v;
            if (airshipLanding.TryPickRandomObjectPointWithinTotem(VillageDirector.UniverseFacade, out target, out waypoint)) {
                v = target.Position.ToVector3D();
            } else {
                v = airshipLanding.Location().ToVector3D();
            }
            v += new Vector3D(0, Constants.DefaultSpawnOffset, 0);
            villager.FetchBlob("position").SetVector3D(v);

            ServerContext.DirectorFacade.AddEvent(EntityId.NullEntityId, airshipLanding.ID, EntityId.NullEntityId, DirectorFacade.DirectorFacadeEventKind.SpawnNpc, villager);

            return true;
        }

        /// <summary>
        /// Returns false, moving nothing, when the totem yields no object point.
        /// </summary>
        public bool TryTeleportVillagerToTotem(Totem totem, Villager villager) {
            PathWalkTarget target;
            Waypoint waypoint;
            if (totem.TryPickRandomObjectPointWithinTotem(VillageDirector.UniverseFacade, out target, out waypoint)) {
                villager.Teleport(target);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Uses a random waypoint of the given kind for this villager and raises the target by
        /// Constants.DefaultSpawnOffset; a null waypoint from the manager gives false.
        /// </summary>
        public bool TryTeleportVillagerToWaypoint(Villager villager, string waypointKind) {
            var waypoint = WaypointManager.FindRandomWaypoint(villager, waypointKind);
            if (waypoint == null) return false;

            villager.Teleport(waypoint.Position.ToVector3D() + new Vector3D(0, Constants.DefaultSpawnOffset, 0));
            return true;
        }

        /// <summary>
        /// Walks the quest givers once. Ids whose villager is gone, or whose villager has no quest,
        /// are dropped. An overdue quest is cleared, and if it expired only yesterday its giver
        /// stays marked until the next call, which then drops the mark because the quest is null.
        /// Example: on day 12 a quest expiring on day 11 is cleared but stays marked, while one
        /// expiring on day 10 is cleared and unmarked.
        /// </summary>
        public void CheckAndExpireVillagerQuests() {
            var day = VillageDirector.UniverseFacade.DayNightCycle().Day;

            // Removals are collected and applied after the loop, because a HashSet cannot be
            // changed while it is being enumerated.
            var garbage = new List<VillagerId>();

            foreach (var id in _currentQuestGivers) {
                Villager villager;
                if (!_villagers.TryGetValue(id, out villager)) {
                    garbage.Add(id);
                    continue;
                }
                if (villager.ActiveQuest == null) {
                    garbage.Add(villager.Id);
                    continue;
                }
                if (villager.ActiveQuest.ExpiryDate < day) {
                    if (villager.ActiveQuest.ExpiryDate < day - 1) {
                        // Allow yesterdays quest to remain people might still attempt to complete it.
                        garbage.Add(villager.Id);
                    }
                    villager.SetActiveQuest(null);
                }
            }

            foreach (var villager in garbage) {
                _currentQuestGivers.Remove(villager);
            }
        }

        /// <summary>
        /// Runs each totem's nightly update, then rescans all totems, which also resets the
        /// five-second scan timer used by Update.
        /// </summary>
        public void TotemNightTransitionUpdate(Timestep step) {
            foreach (var generalTotem in _totems) {
                generalTotem.NightlyUpdate();
            }

            ScanTotems(step);
        }

        /// <summary>
        /// Drains Deferred and runs each command named by its first element. Arguments start at
        /// index 2, and index 1 is read only by sendMail, as the mail recipient. A failing command
        /// is logged and dropped. Commands added through AddDeferred while the loop runs are
        /// handled in this same pass. multiDefer reschedules into n, and n replaces Deferred at the
        /// end.
        /// </summary>
        public void HandleDeferredCommands() {
            Logger.WriteLine("Handling deferred commands.");
            var n = new Queue<string[]>();

            while (Deferred.Count > 0) {
                var d = Deferred.Dequeue();
                Logger.WriteLine(d.JoinStrings(" "));
                try {
                    switch (d[0]) {
                        // With only three elements, the spawn behavior is derived from d[2]; a
                        // fourth element names it explicitly.
                        case "spawnRosemaryRabbit":
                            string spawnbehavior;
                            if (d.Length < 4) {
                                spawnbehavior = d[2] == "Hazel" ? "forest" : "normal"; // Sticky hack to allow old save files to load.
                            } else {
                                spawnbehavior = d[3];
                            }
                            this.VillageDirector.UniverseFacade.SpawnRosemaryRabbit(d[2], spawnbehavior);
                            break;
                        case "sendMail":
                            // d[3], when present, must parse as a bool. bool.Parse throws
                            // otherwise, and the catch below logs and drops the command.
                            var mail = GameContext.MailDatabase.CreateMail(d[2]);
                            var send_to_every_player = false;
                            if (d.Length > 3) send_to_every_player = bool.Parse(d[3]);
                            ServerContext.VillageDirector.UniverseFacade.SendMail(d[1], mail, send_to_every_player);
                            break;
                        case "tryDespawnVillager":
                            Villager villager;
                            // Only villagers whose personality can leave town are asked to leave;
                            // an unknown code is ignored without a log.
                            if (TryGetVillagerByCode(d[2], out villager) && villager.Definition.Personality.CanLeaveTown) {
                                villager.PrepareToLeaveTown();
                            }
                            break;
                        case "trySpawnVillager":
                            Console.WriteLine("Spawning villager");
                            Lyst<Totem> spawner = new Lyst<Totem>();
                            // Places spawner tile d[2] inside the first valid totem of code d[3];
                            // nothing happens when no such totem exists.
                            if (TryGetValidTotemsOfType(d[3], spawner))
                                TrySpawnVillagerAtTotem(spawner[0], d[2]);
                            break;
                        case "makeSpeakerStay":
                            if (TryGetVillagerByCode(d[2], out villager)) villager.SetStayingStill(bool.Parse(d[3]));
                            break;
                        // Lifts the hold and the night-teleport refusal before sending the
                        // villager home, which undoes the freeze steps used by the send-away
                        // commands.
                        case "teleportVillagerBackHome":
                            if (TryGetVillagerByCode(d[2], out villager)) {
                                villager.SetStayingStill(false);
                                villager.ClearRefuseNightTeleport();
                                villager.ReturnHome();
                            }
                            break;
                        case "sendLeifAway":
                            // Ignores its arguments and acts on one fixed villager code. The
                            // freeze steps run only if the villager is not already staying still,
                            // but the marker teleport runs every time.
                            if (TryGetVillagerByCode("dornenor.village.character.Leif", out villager)) {
                                if (!villager.StayingStill) {
                                    villager.ForceResetCoroutines();
                                    villager.Stop();
                                    villager.SetRefuseNightTeleport();
                                    villager.SetStayingStill(true);
                                    ExpireQuestsInvolvingVillager(villager);
                                }
                                TeleportVillagerToMarker(villager, "dornenor.structure.island.TreetopVillage", StructureTemplate.Marker.QuestLocation);
                            }
                            break;
                        // Without a fourth element the global is set to false.
                        case "setGlobal":
                            var b = false;
                            if (d.Length > 3) b = Boolean.Parse(d[3]);
                            this.SetGlobalBool(d[2], b);
                            break;
                        // Needs five elements: d[2] is the villager code, d[3] the magic teleport
                        // destination and d[4] a marker name, parsed without regard to case. A
                        // villager that is already staying still is left untouched, so sending it
                        // a second time has no effect.
                        case "sendVillagerAwayToMarker":
                            Console.WriteLine("Sending Villager Away To Marker");
                            if (d.Length < 5) throw new Exception("Too few arguments: " + d.Length);
                            if (!this.TryGetVillagerByCode(d[2], out villager)) throw new Exception("Could not find villager: " + d[2]);
                            StructureTemplate.Marker m = StructureTemplate.Marker.DefaultSpawnOverride;
                            if (!Enum.TryParse(d[4], true, out m)) throw new Exception("Could not parse fourth argument as Marker enum: " + d[4]);

                            if (!villager.StayingStill) {
                                villager.ForceResetCoroutines();
                                villager.Stop();
                                villager.SetRefuseNightTeleport();
                                villager.SetStayingStill(true);
                                ExpireQuestsInvolvingVillager(villager);
                                Dornenor.TileStates.MagicTeleportComponent.TryMagicTeleport(villager.GetFacade().GetWorldGenInfo(), villager.Entity(), d[3], true, null, null, null, true, m, "dornenor.effect.generic.Teleport");
                            }
                            break;
                        case "teleportVillagerToTotem":
                            Console.WriteLine("Sending Villager to waypoint");
                            if (d.Length < 4) throw new Exception("Too few arguments: " + d.Length);
                            if (!this.TryGetVillagerByCode(d[2], out villager)) throw new Exception("Could not find villager: " + d[2]);

                            Totem totem;
                            if (!this.TryGetValidTotemOfType(d[3], out totem)) throw new Exception("Could not find totem: " + d[3]);

                            if (!this.TryTeleportVillagerToTotem(totem, villager)) throw new Exception("failed villager teleportation to totem");
                            Console.WriteLine("succeeded to teleport villager at totem");
                            break;
                        // Goes through TrySpawnSpecial with the landing flag set to true, so the
                        // duplicate-name check and the villager's RestrictedSpawnComponent still
                        // apply. The found totem is used only when the SpawnTotem and forest
                        // branches do not apply.
                        case "trySpawnVillagerAtTotem":
                            Console.WriteLine("trying to spawn villager at totem");
                            if (d.Length < 4) throw new Exception("Too few arguments: " + d.Length);
                            VillagerDefinition villagerDefinition;
                            if (!ServerContext.VillagerDefinitionDatabase.TryGet(d[2], out villagerDefinition)) throw new Exception("Could not find villager definition: " + d[2]);

                            Totem target;
                            if (!this.TryGetValidTotemOfType(d[3], out target)) throw new Exception("Could not find totem: " + d[3]);

                            if (!this.TrySpawnSpecial(villagerDefinition, target, true)) throw new Exception("failed to spawn special");
                            Console.WriteLine("succeeded to spawn villager at totem");
                            break;
                        case "setShowVillagerOnMap":
                            if (d.Length < 4) throw new Exception("Too few arguments: " + d.Length);
                            if (!this.TryGetVillagerByCode(d[2], out villager)) throw new Exception("Could not find villager: " + d[2]);

                            bool b1;
                            if (!bool.TryParse(d[3], out b1)) throw new Exception("could not parse argument 3 as bool");
                            if (b1) villager.SetShowEntityOnMap();
                            else villager.SetHideEntityOnMap();
                            break;
                        case "spawnPetForVillager":
                            Console.WriteLine("spawnPetForVillager");
                            if (d.Length < 4) throw new Exception("Too few arguments: " + d.Length);
                            if (this.VillageDirector != null && this.VillageDirector.UniverseFacade != null) {
                                Console.WriteLine("going to spawn pet");
                                this.VillageDirector.UniverseFacade.SpawnPetForVillager(d[2], d[3]);
                            }
                            break;
                        case "setForcedVIPmerchant":
                            if (d.Length < 3) throw new Exception("Too few arguments: " + d.Length);
                            this.SetForcedVIPmerchant(d[2]);
                            break;
                        // The arguments are d[2] the totem code, d[3] the tile code, d[4] the
                        // count and d[5] the radius.
                        case "placeQuestTileObjectsAtTotem":
                            if (d.Length < 3) throw new Exception("Too few arguments: " + d.Length);
                            int count;
                            if (!Int32.TryParse(d[4], out count)) throw new Exception("Could not parse third argument as int: " + d[4]);
                            int radius;
                            if (!Int32.TryParse(d[5], out radius)) throw new Exception("Could not parse fourth argument as int: " + d[5]);
                            this.PlaceQuestTileObjectsAtTotem(d[2], d[3], count, radius);
                            break;
                        // Delays the wrapped command by counting d[2] down once per pass. Example:
                        // [multiDefer, p, 3, sendMail, m] becomes [multiDefer, p, 2, sendMail, m]
                        // on pass one. On pass two the count reaches 1, so it is rewritten to
                        // [sendMail, p, m] and queued, and pass three runs it. A count of 1 or 2
                        // both run the command on pass two.
                        case "multiDefer":
                            if (d.Length < 4) throw new Exception("Too few arguments: " + d.Length);
                            int no;
                            if (!Int32.TryParse(d[2], out no)) throw new Exception("Could not parse second argument as int: " + d[2]);

                            no--;
                            if (no <= 0) {
                                var list = d.ToList();
                                list[0] = list[3];
                                list.RemoveAt(3);
                                list.RemoveAt(2);
                                n.Enqueue(list.ToArray());
                            } else {
                                d[2] = no.ToString();
                                n.Enqueue(d);
                            }

                            break;
                        default:
                            throw new Exception("Unknown command: " + d[0]);
                    }

                } catch (Exception exception) {
                    Logger.LogException("Failed to handle deferred village command :" + string.Join(" ", d), exception);
                }
            }
            // Only rescheduled commands remain; Update then persists this new queue.
            this.Deferred = n;
        }

        public int ActiveQuestCount() {
            //This is a little libral since it includes the ones whose time has expired but are still around.
            return _currentQuestGivers.Count;
        }

        /// <summary>
        /// Creates a fully random villager beside a totem that was interacted with. It records the
        /// totem's floored position as VillageTotem, spawns the entity halfway between totem and
        /// player with random personality, job, design and outfit, and names it after its Guid. It
        /// returns early without creating anything when either entity is missing; a missing player
        /// still leaves VillageTotem updated.
        /// </summary>
        public void TotemInteract(DirectorFacade.DirectorFacadeEvent @event, IDirectorUniverseFacade directorUniverseFacade) {
            Entity totem;
            if (!directorUniverseFacade.TryGetEntity(@event.TotemId, out totem)) {
                Logger.WriteLine("Totem not found");
                return;
            }

            this.VillageTotem = Vector3I.QhFloor(totem.Physics.Position);

            Entity player;
            if (!directorUniverseFacade.TryGetEntity(@event.PlayerId, out player)) {
                Logger.WriteLine("Player not found");
                return;
            }

            var center = Vector3D.Lerp(totem.Physics.Position, player.Physics.Position, 0.5);

            var npcId = AllocNewNpcId();
            var personalityDefinition = ServerContext.VillagerPersonalityDatabase.GenerateRandomPersonality();
            var jobDefinition = ServerContext.VillagerJobDatabase.GenerateRandomJob();
            var heading = GameContext.CharacterDesignDatabase.RandomDesign(false);
            var outfit = GameContext.CharacterDesignDatabase.RandomOutfit(false);
            var name = npcId.Id.ToString();

            var definition = new RandomVillagerDefintion(name, personalityDefinition, jobDefinition, "");
            var npc = new Villager(this, npcId, definition, heading, outfit);
            // The heading comes from a random 2D vector scaled by pi, with the second component
            // damped by 0.01; SpawnNpcRequested falls back to the same formula.
            var h = GameContext.RandomSource.NextVector2D() * Math.PI;
            var headingObj = new Heading((float)h.X, (float)h.Y * 0.01f);
            var entId = ServerContext.VillageDirector.SpawnNpcEntity(totem, npc, center, headingObj);
            npc.BindEntity(entId);
            // The villager joins both indexes and is written into the blob at once; the next
            // Update flushes it.
            _villagers.Add(npc.Id, npc);

            if (npc.Definition.HomeTotemCode == this.ActiveVillagerArrivalQuest) {
                npc.SetViaArrivalQuest();
                this.ActiveVillagerArrivalQuest = "";
                this.LastVillagerArrivalQuest = VillageDirector.UniverseFacade.DayNightCycle().Day;
            }
            _villagersByEntityId.Add(npc.EntityId, npc);
            this.SaveVillager(npc);
        }

        /// <summary>
        /// Routes a player interaction to the Villager bound to the npc entity and saves that
        /// villager. It logs and returns when the npc, the player, the villager logic or the index
        /// entry is missing.
        /// </summary>
        public void VillagerInteract(DirectorFacade.DirectorFacadeEvent @event, IDirectorUniverseFacade directorUniverseFacade)  {
            Entity npc;
            if (!directorUniverseFacade.TryGetEntity(@event.NpcId, out npc)) {
                Logger.WriteLine("Entity not found");
                return;
            }

            Entity player;
            if (!directorUniverseFacade.TryGetEntity(@event.PlayerId, out player)) {
                Logger.WriteLine("Player not found");
                return;
            }

            var l = npc.Logic as VillagerEntityLogic;

            if (l == null) {
                Logger.WriteLine("Interaction on non villager?");
                return;
            }

            Villager v;
            if (!_villagersByEntityId.TryGetValue(@event.NpcId, out v)) {
                Logger.WriteLine("Npc not found");
                return;
            }

            v.Interact(player, l);
            this.SaveVillager(v);
        }

        /// <summary>
        /// Handles a SpawnNpc event. A "code" key selects a stored definition and marks the spawn
        /// as scripted; otherwise the name, personality, job and totem keys build a random
        /// definition. Duplicates among non-expired villagers are rejected, by code for scripted
        /// spawns and by name otherwise. The optional keys position, outfit, heading and
        /// spawnScript override the defaults.
        /// </summary>
        public void SpawnNpcRequested(DirectorFacade.DirectorFacadeEvent @event, IDirectorUniverseFacade directorUniverseFacade) {
            Entity totem;
            directorUniverseFacade.TryGetEntity(@event.TotemId, out totem);
            if (totem == null) {
                Logger.WriteLine("Totem not found, spawn position will be determined by event.");
            }

            VillagerDefinition definition;
            var scriptedSpawn = false;

            if (@event.Data.Contains("code")) {
                definition = ServerContext.VillagerDefinitionDatabase.Get(@event.Data.GetString("code"));
                scriptedSpawn = true;
            } else {
                var name = @event.Data.GetString("name", "");
                var personality = ServerContext.VillagerPersonalityDatabase.Get(@event.Data.GetString("personality", ""));
                var job = ServerContext.VillagerJobDatabase.Get(@event.Data.GetString("job", ""));
                var homeTotemCode = @event.Data.GetString("totem", "");
                definition = new RandomVillagerDefintion(name, personality, job, homeTotemCode);
            }

            // Example: a second scripted spawn with the same code, while the first villager is
            // alive, is logged and dropped, so code lookups such as TryGetVillagerByCode find one
            // villager per code.
            foreach (var pair in _villagers) {
                if (pair.Value.Expired) {
                    continue;
                }
                if (scriptedSpawn) {
                    if (pair.Value.Definition.Code == definition.Code) {
                        Logger.WriteLine("Attempt to spawn duplicate villager with code: " + definition.Code + ", rejected.");
                        return;
                    }
                } else {
                    if (pair.Value.Definition.Name == definition.Name) {
                        Logger.WriteLine("Attempt to spawn duplicate villager with name: " + definition.Name + ", rejected.");
                        return;
                    }
                }
            }

            // Without a position key, the totem entity's position is used.
            var p = @event.Data.Contains("position") ? @event.Data.GetBlob("position").GetVector3D() : totem.Physics.Position;

            var npcId = AllocNewNpcId();
            // A definition with no name is named after the new Guid, the same way TotemInteract
            // names its villagers.
            if (definition.Name.IsNullOrEmpty()) definition.Name = npcId.Id.ToString();

            var initialDesign = GameContext.CharacterDesignDatabase.GetCharacterDesign(definition.InitialDesign);
            CharacterOutfit initialOutfit;
            if (@event.Data.Contains("outfit")) initialOutfit = GameContext.CharacterDesignDatabase.GetCharacterOutfit(@event.Data.GetString("outfit"));
            else initialOutfit = GameContext.CharacterDesignDatabase.GetCharacterOutfit(definition.InitialOutfit);

            var npc = new Villager(this, npcId, definition, initialDesign, initialOutfit);

            Heading heading;
            if (@event.Data.Contains("heading")) {
                var headingBlob = @event.Data.GetBlob("heading");
                heading = Heading.FromBlob(headingBlob);
            } else {
                var h = GameContext.RandomSource.NextVector2D() * Math.PI;
                heading = new Heading((float)h.X, (float)h.Y * 0.01f);
            }

            var entId = ServerContext.VillageDirector.SpawnNpcEntity(totem, npc, p, heading);
            npc.BindEntity(entId);
            _villagers.Add(npc.Id, npc);
            // A villager with a home totem code can close the active arrival quest. Its code is
            // also removed from the first tier pool that holds it, so it is not offered again.
            if (!npc.Definition.HomeTotemCode.IsNullOrEmpty()) {
                if (npc.Definition.HomeTotemCode == this.ActiveVillagerArrivalQuest) {
                    npc.SetViaArrivalQuest();
                    this.ActiveVillagerArrivalQuest = "";
                    this.LastVillagerArrivalQuest = VillageDirector.UniverseFacade.DayNightCycle().Day;

                    if (!npc.Definition.ArrivalMail.IsNullOrEmpty()) {
                        var mail = GameContext.MailDatabase.CreateMail(npc.Definition.ArrivalMail);
                        VillageDirector.UniverseFacade.SendMailToAll(mail, true);
                    }

                }

                // The nested ifs remove the code from Early, else Mid, else Late, stopping at the
                // first tier where Remove succeeds; Initialize uses the same pattern.
                if (!this._villagerOptions[ArrivalTier.Early].Remove(npc.Definition.HomeTotemCode))
                    if (!this._villagerOptions[ArrivalTier.Mid].Remove(npc.Definition.HomeTotemCode))
                        this._villagerOptions[ArrivalTier.Late].Remove(npc.Definition.HomeTotemCode);

            }
            _villagersByEntityId.Add(npc.EntityId, npc);
            // Coroutines are reset before the spawn script starts, so the script begins from a
            // clean state.
            if (@event.Data.Contains("spawnScript")) {
                var script = @event.Data.GetString("spawnScript");
                npc.ForceResetCoroutines();
                npc.StartScript(ServerContext.ScriptDatabase.Get(script));
            }

            this.SaveVillager(npc);
        }

        /// <summary>
        /// Writes the villager into its own child of the villagers blob, keyed by IdStr; Update
        /// deletes the same key when the villager expires.
        /// </summary>
        private void SaveVillager(Villager villager) {
            var blob = this._persistenceBlob.Get().FetchBlob("villagers").FetchBlob(villager.IdStr);
            villager.Store(blob);
        }

        /// <summary>
        /// Sets each known code to true. Codes are only ever added, so there is nothing to trim.
        /// </summary>
        private void SaveExistedBuildings() {
            var existed = this._persistenceBlob.Get().FetchBlob("existedBuildings");
            foreach (var id in this._existedBuildings)
            {
                existed.SetBool(id, true);
            }
        }

        /// <summary>
        /// Loads config resources and stored state. It must run before the arrival-quest and
        /// critical-building methods, because they index the tables it fills. The order of steps
        /// matters: the tier pools are filled first so that the active quest and stored villagers
        /// can remove their codes from them.
        /// </summary>
        public void Initialize()
        {
            var arrivalConfig = BlobResourceLoader.FetchBlob(GameContext.Resources, "villagerPools.config");
            this._villagerOptions.Clear();
            GameContext.TotemDatabase.GetTotemVillagerTiers(this._villagerOptions);

            var arrivalIntervals = arrivalConfig.GetBlob("arrivalIntervals");
            this._earlyArrivalInterval = (int) arrivalIntervals.GetLong("early");
            this._midArrivalInterval = (int) arrivalIntervals.GetLong("mid");
            this._lateArrivalInterval = (int) arrivalIntervals.GetLong("late");

            // Each config blob is deallocated as soon as its values have been copied out.
            Blob.Deallocate(ref arrivalConfig);

            var criticalConfig = BlobResourceLoader.FetchBlob(GameContext.Resources, "criticalVillageBuildings.config");
            this._criticalVillageBuildings = criticalConfig.FetchList("totems").Select(entry => entry.GetString()).ToArray();
            Blob.Deallocate(ref criticalConfig);

            var totems = this._persistenceBlob.Get().FetchBlob("totems");
            // Totems are stored as children "0" to count-1. A missing child, a totem that fails to
            // construct, or a second totem at a location already in use is logged and skipped, so
            // the loaded list can be shorter than count. The next SaveTotems rewrites the
            // numbering without gaps.
            for (var j = 0; j < totems.GetLong("count", 0); j++) {
                var key = IntegerStrings.ToString(j);
                Blob blob;
                if (!totems.TryGetBlob(key, out blob)) {
                    Logger.LogCriticalException("Failed to deserialize totem.", new Exception("Failed to deserialize totem. Totem number: " + key + " does not exist"));
                    continue;
                }
                Totem con = null;
                try {
                    con = Totem.Construct(blob);
                } catch (Exception e) {
                    Logger.LogCriticalException("Failed to deserialize totem.", e);
                }
                if (con == null) {
                    continue;
                }
                if (this._totems.Any(totem => totem.Location() == con.Location())) {
                    Logger.LogCriticalException("Attempting to deserialize a totem where a totem already exists.", new Exception("Attempting to deserialize a totem where a totem already exists. Totem code: " + con.Configuration.Code));
                    continue;
                }
                this._totems.Add(con);
                List<Totem> codeTotem;
                if (!this._totemsByCode.TryGetValue(con.Configuration.Code, out codeTotem)) {
                    codeTotem = new List<Totem>();
                    this._totemsByCode.Add(con.Configuration.Code, codeTotem);
                }
                codeTotem.Add(con);
                this._totemsById.Add(con.ID, con);
            }

            var entityQuests = this._persistenceBlob.Get().FetchBlob("questEntities");
            // Quest entity ids are read from keys 0 to count-1.
            for (var j = 0; j < entityQuests.GetLong("count", 0); j++) {
                this._questEntities.Add(new EntityId(entityQuests.GetLong(j.ToString())));
            }


            this.ActiveVillagerArrivalQuest = this._persistenceBlob.Get().FetchBlob("villagerArrival").GetString("active", "");
            // A missing lastComplete value defaults to -3.
            this.LastVillagerArrivalQuest = (int)this._persistenceBlob.Get().FetchBlob("villagerArrival").GetLong("lastComplete", -3);

            // The active quest's code is removed from the tier pools, so it is not picked again
            // while it is open.
            if (!this._villagerOptions[ArrivalTier.Early].Remove(this.ActiveVillagerArrivalQuest))
                if (!this._villagerOptions[ArrivalTier.Mid].Remove(this.ActiveVillagerArrivalQuest))
                    this._villagerOptions[ArrivalTier.Late].Remove(this.ActiveVillagerArrivalQuest);

            var existingBuildings = this._persistenceBlob.Get().FetchBlob("existedBuildings");
            foreach (var build in existingBuildings.KeyValueIteratable) {
                this._existedBuildings.Add(build.Key);
            }

            var villagers = this._persistenceBlob.Get().FetchBlob("villagers");
            // Empty villager blobs are skipped, and a villager that fails to construct is logged
            // and left out; the rest enter both indexes. A stored villager whose home code equals
            // the active quest closes that quest and triggers the arrival mail now.
            foreach (var villagerPair in villagers.KeyValueIteratable) {
                Villager villager;
                try {
                    var blob = villagerPair.Value.Blob();
                    if (blob.KeyValueIteratable.Count == 0) {
                        continue;
                    }
                    villager = Villager.Construct(this, blob);
                } catch (Exception e) {
                    Logger.LogCriticalException("Failed to deserialize villager.", e);
                    continue;
                }

                if (!villager.Definition.HomeTotemCode.IsNullOrEmpty()) {
                    var code = villager.Definition.HomeTotemCode;
                    if (!this._villagerOptions[ArrivalTier.Early].Remove(code))
                        if (!this._villagerOptions[ArrivalTier.Mid].Remove(code))
                            this._villagerOptions[ArrivalTier.Late].Remove(code);

                    if (villager.Definition.HomeTotemCode == this.ActiveVillagerArrivalQuest) {
                        Logger.WriteLine("Village contained the villager that was meant to be the arrival quest. Looking");
                        villager.SetViaArrivalQuest();
                        this.ActiveVillagerArrivalQuest = "";
                        this.LastVillagerArrivalQuest = VillageDirector.UniverseFacade.DayNightCycle().Day;

                        if (!villager.Definition.ArrivalMail.IsNullOrEmpty()) {
                            var mail = GameContext.MailDatabase.CreateMail(villager.Definition.ArrivalMail);
                            VillageDirector.UniverseFacade.SendMailToAll(mail, true);
                        }

                    }
                }
                
                this._villagers.Add(villager.Id, villager);
                this._villagersByEntityId.Add(villager.EntityId, villager);
            }

            this._questIDSource = this._persistenceBlob.Get().GetLong("questIDSource", 0);

            // recentQuests holds villager id strings under numbered keys, as written by
            // SaveActiveQuestRecord.
            var questBlob = this._persistenceBlob.Get().FetchBlob("recentQuests");
            for (var j = 0; j < questBlob.GetLong("count", 0); ++j) {
                this._currentQuestGivers.Add(VillagerId.Parse(questBlob.GetString(IntegerStrings.ToString(j))));
            }

            CirahnaSaved = this._persistenceBlob.Get().GetBool("cirahnaSaved", false);

            var globals = this._persistenceBlob.Get().FetchBlob("globals");
            foreach (var global in globals.KeyValueIteratable) {
                this.Globals[global.Key] = global.Value.GetBool();
            }

            var deferred = this._persistenceBlob.Get().FetchBlob("deferred2");
            // With a count key, deferred2 uses the numbered-child layout that Update writes.
            // Without one, each value is a single string that is split on spaces into command
            // arguments.
            if (deferred.Contains("count"))
            {
                var count = deferred.GetLong("count", 0);
                for (var i = 0; i < count; ++i) {
                    var blob = deferred.GetBlob(IntegerStrings.ToString(i));
                    var subCount = blob.GetLong("count", 0);
                    var strings = new string[subCount];
                    for (var j = 0; j < subCount; j++) {
                        strings[j] = blob.GetString(IntegerStrings.ToString(j));
                    }
                    AddDeferred(strings);
                }
            }
            else
            {
                foreach (var deferredCommand in deferred.KeyValueIteratable)
                {
                    AddDeferred(deferredCommand.Value.GetString().Split(' '));
                }
            }

            var pets = this._persistenceBlob.Get().FetchBlob("npcPets");
            // Pets likewise accept either numbered children with a count, or plain keys that map a
            // code to an id.
            if (pets.Contains("count")) {
                var count = pets.GetLong("count", 0);
                for (var i = 0; i < count; ++i) {
                    var blob = pets.GetBlob(IntegerStrings.ToString(i));
                    var pet = new KeyValuePair<string,EntityId>(blob.GetString("code"), (EntityId)blob.GetLong("id"));
                    this.npcPets.Add(pet);
                }
            } else {
                foreach (var pet in pets.KeyValueIteratable) {
                    this.npcPets.Add(new KeyValuePair<string, EntityId>(pet.Key, new EntityId(pet.Value.GetLong())));
                }
            }


            ForestedRegions = new Lyst<Vector3I>();
            LoadRandomVisitors();
            UnlockDatabase.Initialize(this._persistenceBlob.Get().FetchBlob("unlocks"));
        }

        public Villager GetVillagerForEntity(EntityId id) {
            Villager v;
            return this._villagersByEntityId.TryGetValue(id, out v) ? v : null;
        }

        /// <summary>
        /// Uses the indexer, so an unknown id throws KeyNotFoundException; TryGetVillagerById is
        /// the form that does not throw.
        /// </summary>
        public Villager GetVillager(VillagerId id) {
            return this._villagers[id];
        }

        public bool TryGetVillagerById(VillagerId id, out Villager v) {
            return this._villagers.TryGetValue(id, out v);
        }

        /// <summary>
        /// Collects villagers that are not marked, can give quests, have no active quest, are
        /// available, accept gifts and are not staying still. It shuffles them and marks up to num
        /// of them. Example: num 3 with only two candidates returns and marks both.
        /// SaveActiveQuestRecord persists the marks.
        /// </summary>
        public Villager[] PickAndMarkRandomQuestGivers(int num) {
            this._potentialQuestGivers.Clear();
            foreach (var pair in this._villagers) {
                if (_currentQuestGivers.Contains(pair.Key)) {
                    continue;
                }
                if (!pair.Value.Definition.Personality.CanGiveQuests) {
                    continue;
                }
                if (pair.Value.ActiveQuest != null) {
                    continue;
                }
                if (pair.Value.UnavailableForQuests) {
                    continue;
                }
                if (!pair.Value.AcceptsGifts()) {
                    continue;
                }
                if (pair.Value.StayingStill) {
                    continue;
                }

                this._potentialQuestGivers.Add(pair.Value);
            }

            this._potentialQuestGivers.Shuffle(GameContext.RandomSource);
            var selectedVillagers = this._potentialQuestGivers.Take(num).ToArray();
            foreach (var villager in selectedVillagers) {
                _currentQuestGivers.Add(villager.Id);
            }

            return selectedVillagers;
        }

        /// <summary>
        /// Deletes and rebuilds recentQuests so no stale numbered keys remain; the set's
        /// enumeration order decides the numbering.
        /// </summary>
        public void SaveActiveQuestRecord() {
            this._persistenceBlob.Get().Delete("recentQuests");
            var questBlob = this._persistenceBlob.Get().FetchBlob("recentQuests");
            questBlob.SetLong("count", this._currentQuestGivers.Count);
            var i = 0;
            foreach (var villagerId in this._currentQuestGivers) {
                questBlob.SetString(IntegerStrings.ToString(i++), villagerId.ToString());
            }
        }

        /// <summary>
        /// Post-increment: with _questIDSource at 7 this returns 7 and stores 8, so the stored
        /// value is always the next id to hand out.
        /// </summary>
        public long AllocateQuestID() {
            long id = this._questIDSource++;
            this._persistenceBlob.Get().SetLong("questIDSource", this._questIDSource);
            return id;
        }

        /// <summary>
        /// Uses the same filter as PickAndMarkRandomQuestGivers, also leaving out the given
        /// villager, but returns one random candidate without marking it.
        /// </summary>
        public Villager PickRandomOtherVillagerWithNoQuest(Villager v) {
            this._potentialQuestGivers.Clear();
            foreach (var pair in this._villagers) {
                if (_currentQuestGivers.Contains(pair.Key)) {
                    continue;
                }
                if (pair.Key == v.Id) {
                    continue;
                }
                if (!pair.Value.Definition.Personality.CanGiveQuests) {
                    continue;
                }
                if (pair.Value.ActiveQuest != null) {
                    continue;
                }
                if (pair.Value.UnavailableForQuests) {
                    continue;
                }
                if (!pair.Value.AcceptsGifts()) {
                    continue;
                }
                if (pair.Value.StayingStill) {
                    continue;
                }

                this._potentialQuestGivers.Add(pair.Value);
            }
            return GameContext.RandomSource.Pick(this._potentialQuestGivers);
        }

        /// <summary>
        /// Appends to the caller's list without clearing it first, adding villagers whose quest
        /// exists and has not been taken. Ids with no villager are logged and skipped.
        /// </summary>
        public void GetVillagersWithQuests(List<Villager> villagers) {
            foreach (var villagerId in this._currentQuestGivers) {
                Villager villager;
                if (!this._villagers.TryGetValue(villagerId, out villager)) {
                    Logger.WriteLine("Missing villager with quest: " + villagerId.IdString);
                    continue;
                }
                if (villager.ActiveQuest == null || villager.ActiveQuestTaken) {
                    continue;
                }
                villagers.Add(this._villagers[villagerId]);
            }
        }

        /// <summary>
        /// Registers a tile-state totem. A known entity id returns false. Any stored totem at the
        /// same location is removed first, so the new one replaces it. The new Totem joins all
        /// three indexes, and totems are saved at once.
        /// </summary>
        public bool RegisterTotem(TotemTileStateEntityLogic totem) {
            if (this._totemsById.ContainsKey(totem.Entity.Id)) {
                return false;
            }

            // The scan restarts after each removal because RemoveTotem changes _totems, and a List
            // cannot be changed while a foreach walks it. The loop ends when a full scan finds no
            // match.
            while (true) {
                var found = false;
                foreach (var storedTotem in this._totems) {
                    if (storedTotem.Location() == totem.Location) {
                        Logger.WriteLine("Attempting to spawn a duplicate totem: " + totem.TotemConfig.Code + " original id:" + storedTotem.Location() + ":" + storedTotem.ID +" new one " + totem.Location + ":" + totem.Entity.Id + " replacing old totem.");
                        found = true;
                        this.RemoveTotem(storedTotem);
                        break;
                    }
                }

                if (!found) {
                    break;
                }
            }
            var localTotem = new Totem(totem, totem.TotemConfig);
            this._totems.Add(localTotem);
            List<Totem> codeTotem;
            if (!this._totemsByCode.TryGetValue(totem.TotemConfig.Code, out codeTotem)) {
                codeTotem = new List<Totem>();
                this._totemsByCode.Add(totem.TotemConfig.Code, codeTotem);
            }
            codeTotem.Add(localTotem);
            this._totemsById.Add(localTotem.ID, localTotem);
            SaveTotems();
            Logger.WriteLine("Registered totem " + totem.TotemConfig.Code + " at " + totem.Location);
            return true;
        }

        /// <summary>
        /// Matches by entity id; an unknown totem is ignored.
        /// </summary>
        public void RemoveTotem(TotemTileStateEntityLogic totemTSE) {
            var totem = this._totems.Find(x => x.ID == totemTSE.Entity.Id);
            if (totem != null) RemoveTotem(totem);
        }

        /// <summary>
        /// Undoes RegisterTotem. It drops the totem from the three indexes and from the waypoints,
        /// clears the home of the claiming villager if that villager still exists, and saves totems
        /// at once instead of through the flag.
        /// </summary>
        private void RemoveTotem(Totem totem) {
            this._totems.Remove(totem);
            var codeTotem = this._totemsByCode[totem.Configuration.Code];
            codeTotem.Remove(totem);
            this._totemsById.Remove(totem.ID);
            WaypointManager.PathFinder.RemoveWaypoint(totem.Location());

            // Free claimed villager
            if (totem.Claimed()) {
                Villager villager;
                if (this._villagers.TryGetValue(totem.ClaimedBy, out villager)) villager.ClearHomeTotem();
                else Logger.WriteLine("Failed to unclaim totem from unkown villager: " + totem.ClaimedBy);
            }
            // Null-out reference to Totem so .Net Framework can do its job.
            totem.DisposeCaches();
            SaveTotems();
        }

        /// <summary>
        /// Renewal is left to the next Update, which removes the totem from the indexes.
        /// </summary>
        public void EnqueueExpiredTotemForRenewal(Totem t) {
            this._totemsForRenewal.Enqueue(t);
        }

        /// <summary>
        /// Writes the totems in list order under "0" and up. When the list has shrunk, surplus
        /// children are deleted from the old count downwards. Example: a stored count of 5 with
        /// three totems now deletes "4" and "3" and rewrites 0 to 2. A missing count reads as -1,
        /// so nothing is deleted.
        /// </summary>
        public void SaveTotems() {
            var totems = this._persistenceBlob.Get().FetchBlob("totems");
            var max = (int)totems.GetLong("count", -1);
            while (max > this._totems.Count) {
                max--;
                totems.Delete(IntegerStrings.ToString(max));
            }
            for (var id = 0; id < this._totems.Count; id++) {
                this._totems[id].Store(totems.FetchBlob(IntegerStrings.ToString(id)));
            }
            totems.SetLong("count", this._totems.Count);
        }

        /// <summary>
        /// Scatters count copies of a tile around the first valid totem of the code: within radius
        /// horizontally and four blocks vertically of the bounds centre, taken at the totem's own
        /// height. The entity of each placed tile becomes a quest entity.
        /// </summary>
        public void PlaceQuestTileObjectsAtTotem(string totemCode, string tileObjectCode, int count, int radius) {
            var tile = GameContext.TileDatabase.GetTileConfiguration(tileObjectCode).MakeTile();
            var totems = new Lyst<Totem>();
            var valid = this.TryGetValidTotemsOfType(totemCode, totems);
            if (!valid) return;
            Totem totem = totems[0];
            var cb = totem.MakeBounds();
            var totemLocation = Vector3I.QhFloor((cb.Min + cb.Max) / 2);
            totemLocation.Y = totem.Location().Y;

            // Every point tried is remembered, so no point is tried twice, whether it succeeded or
            // not.
            var did = new HashSet<Vector3I>();

            var vertRadius = 4;

            // The loop here may iterate many times for any reason (if the totem is too small, filled with solid stuff, in the sky, etc), we limit the number of tries based on both the number of desired placements and the size of the bounds of placement.
            var maxIter = Math.Max(count * 5, radius * radius / 2);

            // Example: count 3 with radius 10 gives max(15, 50) = 50 tries, and count 20 with
            // radius 4 gives max(100, 8) = 100.
            while (count > 0 && maxIter > 0) {
                maxIter--;
                var attempt = new Vector3I(
                    (int) GameContext.RandomSource.NextLong(totemLocation.X - radius, totemLocation.X + radius),
                    (int) GameContext.RandomSource.NextLong(totemLocation.Y - vertRadius, totemLocation.Y + vertRadius),
                    (int) GameContext.RandomSource.NextLong(totemLocation.Z - radius, totemLocation.Z + radius));
                // A repeated point still uses up one try, because maxIter has already been
                // decremented.
                if (did.Contains(attempt)) continue;
                if (this.VillageDirector.UniverseFacade.CanServerPlaceTile(attempt, tile, TileAccessFlags.None, ChunkFetchKind.LivingWorld, EntityId.NullEntityId)) {
                    this.VillageDirector.UniverseFacade.ServerPlaceTile(attempt, tile, TileAccessFlags.None, ChunkFetchKind.LivingWorld, EntityId.NullEntityId);
                    var entity = this.VillageDirector.UniverseFacade.FetchTileStateEntityLogic(attempt, TileAccessFlags.None, ChunkFetchKind.LivingWorld, EntityId.NullEntityId);
                    this._questEntities.Add(entity.Entity.Id);
                    count--;
                    did.Add(attempt);
                } else {
                    did.Add(attempt);
                }
            }

            RequestQuestEntitySave();
        }

        /// <summary>
        /// For each x,z column inside the totem volume, places one tile at the lowest y that
        /// accepts it; the break leaves only the y loop. Upper bounds are exclusive. Example: a
        /// volume 3 wide in x and 3 in z gives at most nine tiles.
        /// </summary>
        public void FillTotemWithQuestItems(string totemCode, string tileObjectCode) {
            var totems = new Lyst<Totem>();
            var valid = this.TryGetValidTotemsOfType(totemCode, totems);
            if (!valid) return;

            var tile = GameContext.TileDatabase.GetTileConfiguration(tileObjectCode).MakeTile();
            var totem = totems[0];

            Vector3I min;
            Vector3I max;
            totem.GetMinMaxVolumeVectors(out min, out max);
            
            for (var x = min.X; x < max.X; x++) {
                for (var z = min.Z; z < max.Z; z++) {
                    for (var y = min.Y; y < max.Y; y++) {
                        var attempt = new Vector3I(x, y, z);
                        if (this.VillageDirector.UniverseFacade.CanServerPlaceTile(attempt, tile, TileAccessFlags.None, ChunkFetchKind.LivingWorld, EntityId.NullEntityId)) {
                            this.VillageDirector.UniverseFacade.ServerPlaceTile(attempt, tile, TileAccessFlags.None, ChunkFetchKind.LivingWorld, EntityId.NullEntityId);

                            var entity = this.VillageDirector.UniverseFacade.FetchTileStateEntityLogic(attempt, TileAccessFlags.None, ChunkFetchKind.LivingWorld, EntityId.NullEntityId);
                            this._questEntities.Add(entity.Entity.Id);
                            break;
                        }
                    }
                }
            }
            RequestQuestEntitySave();
        }
        
        /// <summary>
        /// Counts quest entities whose tile has the category, stopping once amount is reached, and
        /// drops ids whose entity or tile-state logic is gone; unreadable tiles are kept. Because
        /// of the early stop, entries after the last one checked are not pruned. With amount 0 the
        /// result is true, even for an empty set.
        /// </summary>
        public bool QuestEntitiesHasTSEsOfCategory(string findCategory, int amount) {
            var found = 0;
            //Check to see if any of the quest entities have the specified category.
            //We also populate a list to eliminate quest entities that are no longer valid.
            var removalList = new List<EntityId>();
            foreach (var questEntityEid in this._questEntities) {
                Entity ent;
                var valid = this.VillageDirector.UniverseFacade.TryGetEntity(questEntityEid, out ent);
                if (!valid) {
                    removalList.Add(questEntityEid);
                    continue;
                } //Entity doesn't exist.
                var tse = ent.TileStateEntityLogic;
                if (tse == null) {
                    removalList.Add(questEntityEid);
                    continue;
                } //TSE doesn't exist.
                Tile tile;
                var couldRead = this.VillageDirector.UniverseFacade.ReadTile(tse.Location, TileAccessFlags.None, ChunkFetchKind.LivingWorld, EntityId.NullEntityId, out tile);
                if (!couldRead) {
                    continue;
                } //Couldn't read the tile.
                if (!tile.Configuration.Categories.Contains(findCategory)) {
                    continue;
                } //Tile doesn't have our category.
                Logger.WriteLine("Found Quest TSE with the category at: " + tse.Location);
                found++;
                if (found >= amount) {
                    break;
                }
            }
            this.DeregisterQuestEntities(removalList);

            if (found >= amount) {
                return true;
            }
            return false;
        }
        
        /// <summary>
        /// Counts every quest entity whose tile code matches. Only ids with no entity are pruned
        /// here; entities without tile-state logic are skipped and kept.
        /// </summary>
        public int GetNumberQuestEntitiesWithCode(string code) {
            var found = 0;
            var removalList = new List<EntityId>();
            foreach (var questEntityEid in this._questEntities) {
                Entity ent;
                var valid = this.VillageDirector.UniverseFacade.TryGetEntity(questEntityEid, out ent);
                //Clean up invalid quest entities.
                if (!valid) {
                    removalList.Add(questEntityEid);
                    continue;
                }
                var tse = ent.TileStateEntityLogic;
                if (tse == null) continue;
                Tile tile;
                var couldRead = this.VillageDirector.UniverseFacade.ReadTile(tse.Location, TileAccessFlags.None, ChunkFetchKind.LivingWorld, EntityId.NullEntityId, out tile);
                if (!couldRead) {
                    continue;
                }
                if (tile.Configuration.Code == code) found++;
            }
            this.DeregisterQuestEntities(removalList);
            return found;
        }

        /// <summary>
        /// Replaces each quest tile of findCode with replacementCode. New entity ids are gathered
        /// and applied after the loop because _questEntities is being enumerated.
        /// </summary>
        public void ReplaceAllQuestTSEsOfCode(string findCode, string replacementCode) {
            var replConf = GameContext.TileDatabase.GetTileConfiguration(replacementCode);
            if (replConf == null) return;

            var removalList = new List<EntityId>();
            var additionList = new List<EntityId>();
            foreach (var questEntityEid in this._questEntities) {
                TileStateEntityLogic tse;
                Entity ent;

                var valid = this.VillageDirector.UniverseFacade.TryGetEntity(questEntityEid, out ent);
                if (!valid) {
                    continue;
                }
                tse = ent.TileStateEntityLogic;
                var loc = tse.Location;
                Tile tile;
                var couldRead = this.VillageDirector.UniverseFacade.ReadTile(loc, TileAccessFlags.None, ChunkFetchKind.LivingWorld, EntityId.NullEntityId, out tile);
                if (!couldRead) {
                    continue;
                }
                if (tile.Configuration.Code != findCode) {
                    continue;
                }
                if (tile.Configuration.Code == replacementCode) {
                    continue;
                }

                // The old variant's rotation is applied to the replacement's variant mask, so the
                // new tile faces the same way as the old one.
                var rotation = tile.Configuration.Rotation(tile.Variant());
                var variant = replConf.UpdateVariantWithNewRotation(replConf.VariantMask, rotation);

                var newTile = replConf.MakeTile(variant);
                this.VillageDirector.UniverseFacade.ServerPlaceTile(loc, newTile, TileAccessFlags.None, ChunkFetchKind.LivingWorld, EntityId.NullEntityId);
                var newTSE = this.VillageDirector.UniverseFacade.FetchTileStateEntityLogic(loc, TileAccessFlags.None, ChunkFetchKind.LivingWorld, EntityId.NullEntityId);
                if (newTSE == null) return;
                additionList.Add(newTSE.Entity.Id);
                removalList.Add(questEntityEid);
            }
            this.DeregisterQuestEntities(removalList);
            foreach (var id in additionList) {
                this._questEntities.Add(id);
            }
        }
        
        /// <summary>
        /// Removes the ids and raises the save flag; Update writes the set on its next call.
        /// </summary>
        public void DeregisterQuestEntities(List<EntityId> eids) {
            foreach (var eid in eids) {
                this._questEntities.Remove(eid);
            }
            RequestQuestEntitySave();
        }

        /// <summary>
        /// An id that is already registered returns early without requesting a save.
        /// </summary>
        public void RegisterTSEAsQuestEntity(EntityId entityId) {
            if (this._questEntities.Contains(entityId)) return;
            this._questEntities.Add(entityId);
            RequestQuestEntitySave();
        }

        public void RequestQuestEntitySave() {
            this._saveQuestEntities = true;
        }

        /// <summary>
        /// Uses the same trim-then-rewrite layout as SaveTotems, with ids stored as longs under
        /// numbered keys in the set's order.
        /// </summary>
        public void SaveQuestEntities() {
            var entBlob = this._persistenceBlob.Get().FetchBlob("questEntities");
            var max = (int)entBlob.GetLong("count", -1);
            while (max > this._questEntities.Count) {
                max--;
                entBlob.Delete(IntegerStrings.ToString(max));
            }
            max = 0;
            foreach (var eid in this._questEntities) {
                entBlob.SetLong(IntegerStrings.ToString(max), eid.Id);
                max++;
            }
            entBlob.SetLong("count", this._questEntities.Count);
        }

        /// <summary>
        /// Passes the placement to every totem, and each totem decides whether it needs to rescan.
        /// </summary>
        public void TriggerTotemScansIfPlacementInRangeOf(Vector3D placement, Entity user) {
            foreach (var totem in _totems) {
                totem.TriggerTotemScansIfPlacementInRangeOf(placement, user);
            }
        }

        public void TriggerTotemScansIfDockPlacementInRangeOf(Vector3D placement, Entity user)
        {
            foreach (var totem in _totems)
            {
                totem.TriggerTotemScansIfDockPlacementInRangeOf(placement, user);
            }
        }

        /// <summary>
        /// A tile can be broken only if every totem allows it; GetBlockingTotem returns the first
        /// totem that refuses.
        /// </summary>
        public bool CanBreakTile(Vector3I tile) {
            foreach (var totem in _totems) {
                if (!totem.CanBreakTile(tile)) return false;
            }

            return true;
        }

        public Totem GetBlockingTotem(Vector3I tile) {
            return _totems.FirstOrDefault(totem => !totem.CanBreakTile(tile));
        }

        /// <summary>
        /// True when any totem of the code is registered, valid or not.
        /// </summary>
        public bool HasTotemOfType(string code) {
            List<Totem> codeTotem;
            if (!this._totemsByCode.TryGetValue(code, out codeTotem)) {
                return false;
            }

            return codeTotem.Count > 0;
        }

        /// <summary>
        /// Counts down count for each valid totem and returns true when it reaches exactly zero.
        /// Example: count 2 with three valid totems returns true at the second one. A count of 0 or
        /// less returns false, because the first decrement already goes below zero.
        /// </summary>
        public bool HasNumberOfValidTotemsOfType(string code, int count) {
            List<Totem> codeTotem;
            if (!this._totemsByCode.TryGetValue(code, out codeTotem)) {
                return false;
            }

            foreach (var totem in codeTotem) {
                if (totem.Valid()) {
                    count--;
                    if (count == 0) return true;
                }
            }

            return false;
        }

        public bool HasValidTotemOfType(string code) {
            List<Totem> codeTotem;
            if (!this._totemsByCode.TryGetValue(code, out codeTotem)) {
                return false;
            }

            return codeTotem.Any(totem => totem.Valid());
        }

        /// <summary>
        /// Searches each code's list for a valid totem owned by the player. The inner loop stops at
        /// the first totem whose configuration is not a player home and moves on to the next code.
        /// </summary>
        public bool TryGetValidPlayerHome(string player, out Totem t) {
            foreach (var pair in this._totemsByCode) {
                foreach (var totem in pair.Value) {
                    if (!totem.Configuration.IsPlayerHome) {
                        break;
                    }
                    if (totem.Owner == player && totem.Valid()) {
                        t = totem;
                        return true;
                    }
                }
            }
            t = null;
            return false;
        }

        public bool TryGetValidTotemThatMeetsTier(string code, int tier, out Totem t) {
            t = null;
            List<Totem> codeTotem;
            if (!this._totemsByCode.TryGetValue(code, out codeTotem)) {
                return false;
            }

            foreach (var totem in codeTotem) {
                if (totem.Valid() && totem.MeetsTierRequirements(tier)) {
                    t = totem;
                    return true;
                }
            }
            return false;
        }

        public bool TryGetValidTotemOfType(string code, out Totem t) {
            t = null;
            List<Totem> codeTotem;
            if (!this._totemsByCode.TryGetValue(code, out codeTotem)) {
                return false;
            }

            foreach (var totem in codeTotem) {
                if (totem.Valid()) {
                    t = totem;
                    return true;
                }
            }
            return false;
        }


        /// <summary>
        /// Returns the registered totems of the code, valid or not. The list is cleared first, and
        /// an empty result gives false.
        /// </summary>
        public bool TryGetAllTotemsOfType(string code, Lyst<Totem> totems) {
            totems.Clear();
            List<Totem> codeTotem;
            if (!this._totemsByCode.TryGetValue(code, out codeTotem)) return false;

            totems.AddAll(codeTotem);

            return totems.Count > 0;
        }

        /// <summary>
        /// Clears the output first, then fills it with valid totems in list order, so callers that
        /// take index 0 get the earliest registered valid totem.
        /// </summary>
        public bool TryGetValidTotemsOfType(string code, Lyst<Totem> totems) {
            totems.Clear();
            List<Totem> codeTotem;
            if (!this._totemsByCode.TryGetValue(code, out codeTotem)) {
                return false;
            }
            foreach (var totem in codeTotem) {
                if (totem.Valid()) {
                    totems.Add(totem);
                }
            }
            return totems.Count > 0;
        }


        public bool TryGetTotem(EntityId id, out Totem totem) {
            return this._totemsById.TryGetValue(id, out totem);
        }

        public bool TryGetValidUnclaimedTotem(string code, out Totem totem) {
            totem = null;
            List<Totem> codeTotem;
            if (!this._totemsByCode.TryGetValue(code, out codeTotem)) {
                return false;
            }

            foreach (var t in codeTotem) {
                if (!t.Claimed() && t.Valid()) {
                    totem = t;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns null when no totem is claimed.
        /// </summary>
        public Totem PickRandomClaimedTotem() {
            this._claimedTotems.Clear();
            foreach (var totem in this._totems) {
                if (totem.Claimed())
                    this._claimedTotems.Add(totem);
            }
            return this._claimedTotems.Count > 0 ? this._claimedTotems[GameContext.RandomSource.Next(this._claimedTotems.Count)] : null;
        }

        public Totem PickRandomTotem() {
            return this._totems[GameContext.RandomSource.Next(this._totems.Count)];
        }

        /// <summary>
        /// The town hall is left out of shop picks even when it sells items.
        /// </summary>
        public bool TryGetRandomShopTotem(out Totem shop) {
            shop = null;
            this._shopTotems.Clear();
            foreach (var totem in this._totems) {
                if (totem.Configuration.Code == "dornenor.totem.workplace.TownHall") {
                    continue;
                }
                if (totem.Valid() && totem.IsSellingItems()) this._shopTotems.Add(totem);
            }
            if (this._shopTotems.Count <= 0) return false;
            shop = this._shopTotems[GameContext.RandomSource.Next(this._shopTotems.Count)];
            return true;
        }

        /// <summary>
        /// Takes the first valid airship landing totem in list order; CheckTotemResidences, the
        /// postman and the static respawns all use it.
        /// </summary>
        public bool TryGetValidAirshipLanding(out Totem totem) {
            totem = null;
            List<Totem> codeTotem;
            if (!this._totemsByCode.TryGetValue("dornenor.totem.AirshipLanding", out codeTotem)) {
                return false;
            }
            foreach (var t in codeTotem) {
                if (!t.Valid()) {
                    continue;
                }
                totem = t;
                return true;
            }
            return false;
        }

        public void RequestTotemSave() {
            this._saveTotems = true;
        }


        /// <summary>
        /// HashSet.Add returns false for a code already known, so the blob is rewritten only when a
        /// new code arrives.
        /// </summary>
        public void RegisterBuildingAsExisted(string totemCode) {
            if (this._existedBuildings.Add(totemCode))
                SaveExistedBuildings();
        }

        public bool HasBuildingExisted(string totemCode) {
            return this._existedBuildings.Contains(totemCode);
        }

        public bool TryGetVillagerWithPersonality(string personality, out Villager v) {
            foreach (var pair in this._villagers) {
                if (pair.Value.Expired) {
                    continue;
                }
                if (pair.Value.Definition.Personality.Code == personality) {
                    v = pair.Value;
                    return true;
                }
            }
            v = null;
            return false;
        }

        public bool TryGetVillagerByName(string name, out Villager v) {
            foreach (var pair in this._villagers) {
                if (pair.Value.Expired) {
                    continue;
                }
                if (pair.Value.Definition.Name == name) {
                    v = pair.Value;
                    return true;
                }
            }
            v = null;
            return false;
        }

        /// <summary>
        /// Expired villagers are ignored, so a villager waiting for removal by Update is not found;
        /// the first match found is returned.
        /// </summary>
        public bool TryGetVillagerByCode(string villagerCode, out Villager v) {
            foreach (var pair in this._villagers) {
                if (pair.Value.Expired) {
                    continue;
                }
                if (pair.Value.Definition.Code == villagerCode) {
                    v = pair.Value;
                    return true;
                }
            }
            v = null;
            return false;
        }

        /// <summary>
        /// Uses the interval of the first non-empty tier: Early, else Mid, else Late. Example: a
        /// last arrival on day 10 with an early interval of 3 makes a quest available from day 13,
        /// provided the day has reached Constants.FirstPossibleVillagerArrivalDay. A stored day
        /// later than today is first pulled back to today.
        /// </summary>
        public bool NewVillagerArrivalQuestAvailable() {
            var day = this.VillageDirector.UniverseFacade.DayNightCycle().Day;
            if (day < Constants.FirstPossibleVillagerArrivalDay) return false;
            if (day < this.LastVillagerArrivalQuest) this.LastVillagerArrivalQuest = day;
            if (this._villagerOptions[ArrivalTier.Early].Count > 0) return day >= this.LastVillagerArrivalQuest + this._earlyArrivalInterval;
            if (this._villagerOptions[ArrivalTier.Mid].Count > 0) return day >= this.LastVillagerArrivalQuest + this._midArrivalInterval;
            return this._villagerOptions[ArrivalTier.Late].Count > 0 && day >= this.LastVillagerArrivalQuest + this._lateArrivalInterval;
        }

        /// <summary>
        /// Only one arrival quest can be open at a time. Otherwise the first non-empty tier is used
        /// even if its interval has not passed, in which case nothing is set.
        /// </summary>
        public bool TrySetNextVillagerArrivalQuest() {
            if (!this.ActiveVillagerArrivalQuest.IsNullOrEmpty()) {
                return false;
            }

            if (this._villagerOptions[ArrivalTier.Early].Count > 0) {
                var c = this._villagerOptions[ArrivalTier.Early];
                var interval = this._earlyArrivalInterval;
                return SetNextArrivalQuestFromCollection(c, interval);
            }

            if (this._villagerOptions[ArrivalTier.Mid].Count > 0) {
                var c = this._villagerOptions[ArrivalTier.Mid];
                var interval = this._midArrivalInterval;
                return SetNextArrivalQuestFromCollection(c, interval);
            }

            if (this._villagerOptions[ArrivalTier.Late].Count > 0) {
                var c = this._villagerOptions[ArrivalTier.Late];
                var interval = this._lateArrivalInterval;
                return SetNextArrivalQuestFromCollection(c, interval);

            }

            return false;
        }

        /// <summary>
        /// Repeats the day checks of NewVillagerArrivalQuestAvailable, then picks a random code
        /// from the set, makes it the active quest and removes it so it is not offered again.
        /// </summary>
        private bool SetNextArrivalQuestFromCollection(HashSet<string> villagers, int interval) {
            var day = this.VillageDirector.UniverseFacade.DayNightCycle().Day;
            if (day < this.LastVillagerArrivalQuest) this.LastVillagerArrivalQuest = day;
            if (day < LastVillagerArrivalQuest + interval || day < Constants.FirstPossibleVillagerArrivalDay) return false;
            var id = villagers.ElementAt(GameContext.RandomSource.Next(villagers.Count));
            ActiveVillagerArrivalQuest = id;
            villagers.Remove(id);
            return true;
        }

        /// <summary>
        /// Walks the critical totem codes in config order and returns the tile code of the first
        /// totem that is not registered and whose tile the inventory lacks; null means every one is
        /// covered.
        /// </summary>
        public string GetHighestPriorityMissingTotem(EntityInventory inventory) {
            for (var i = 0; i < this._criticalVillageBuildings.Length; i++) {
                var code = GameContext.TileDatabase.GetTileForTotem(this._criticalVillageBuildings[i]).Code;
                if (!this.HasTotemOfType(this._criticalVillageBuildings[i]) && !inventory.HasItemWithCode(code)) return code;
            }
            return null;
        }

        public void SetCirahnaSaved() {
            CirahnaSaved = true;
        }

        public void SetGlobalBool(string key, bool value) {
            this.Globals[key] = value;
        }

        /// <summary>
        /// Rejects null or empty arrays, because HandleDeferredCommands reads element 0 as the
        /// command name.
        /// </summary>
        public void AddDeferred(string[] args) {
            if (args == null) throw new ArgumentNullException("args");
            if (args.Length == 0) throw new ArgumentOutOfRangeException("args array must not be empty.");
            this.Deferred.Enqueue(args);
        }

        /// <summary>
        /// Returns true when another totem reports a no-overlap collision with this totem's bounds.
        /// Calling it for a totem without NoOverlap throws.
        /// </summary>
        public bool TotemNoOverlap(Totem totem) {
            if (!totem.Configuration.NoOverlap) {
                throw new Exception("Totems that are not set to deny overlapping should not check for overlapping.");
            }
            var b = totem.Bounds.ToShape();
            foreach (var t in this._totems) {
                if (t.Equals(totem)) {
                    continue;
                }
                if (t.NoOverlapCollisions(b)) {
                    return true;
                }
            }

            return false;
        }

        public bool TotemCollides(Totem totem) {
            var b = totem.Bounds.ToShape();

            foreach (var t in this._totems) {
                if (t.Equals(totem)) {
                    continue;
                }
                if (t.ForceCheckCollisions(b)) {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Totems without NoOverlap are tested with MakeBounds instead of their stored Bounds, and
        /// the totem's location is passed to each other totem's check.
        /// </summary>
        public bool TotemFestivalCollides(Totem totem) {
            Shape b;
            if (!totem.Configuration.NoOverlap) {
                b = totem.MakeBounds().ToShape();
            }
            else {
                b = totem.Bounds.ToShape();
            }

            foreach (var t in this._totems) {
                if (t.Equals(totem)) {
                    continue;
                }
                if (t.FestivalCollides(b, totem.Location())) {
                    return true;
                }
            }
            return false;
        }

        public bool WithinFestivalTotem(Vector3D location) {
            foreach (var totem in _totems) {
                if (totem.FestivalWithin(location)) return true;
            }

            return false;
        }

        /// <summary>
        /// Returns false if any other town totem lies closer than
        /// Constants.TotemAwayFromTownDistance, measured as the straight-line distance between
        /// locations. Totems flagged AwayFromTown or NotTown are ignored.
        /// </summary>
        public bool CheckIfTotemAwayFromAllTotems(Totem totem) {
            foreach (var other in this._totems) {
                if (other.Equals(totem) || other.Configuration.AwayFromTown || other.Configuration.NotTown) {
                    continue;
                }
                var dist = (totem.Location() - other.Location()).Length();
                if (dist < Constants.TotemAwayFromTownDistance) return false;
            }
            return true;
        }

        /// <summary>
        /// Nightly visitor sequence: departures run after arrivals, then the VIP swap and the
        /// postman, and StoreRandomVisitors saves the result last. The blob itself is flushed by
        /// the next Update.
        /// </summary>
        public void RandomVisitNightUpdate(IDirectorUniverseFacade facade) {
            this.RandomVisitorArrivals(facade);
            this.RandomVisitorDepartures(facade);
            this.RandomVIPMerchant(facade);
            this.PostmanVisitNightUpdate(facade);
            this.StoreRandomVisitors();
        }

        /// <summary>
        /// For each visitor definition not already present, it needs a roll that passes
        /// RandomVisitComponent.Chance, the component's own CanSpawn, a spawner tile and a valid
        /// home totem; the spawner is then placed in the first such totem. Example: Chance 0.25
        /// with a roll of 0.6 skips the visitor. The concurrency cap is checked once, before the
        /// loop.
        /// </summary>
        private void RandomVisitorArrivals(IDirectorUniverseFacade facade) {
            if (this.randomVisitorDefinitions.Count <= 0) this.randomVisitorDefinitions = ServerContext.VillagerDefinitionDatabase.RandomVisitors();
            if (this.randomVisitorDefinitions.Count <= 0) return;

            if (this.activeRandomVisitors.Count >= Constants.MaxConcurrentRandomVillagerVisitors) return;

            foreach (var visitorDefinition in this.randomVisitorDefinitions) {
                if (this.TryGetVillagerByCode(visitorDefinition.Code, out Villager _)) continue;
                if (!visitorDefinition.Components.Contains<RandomVisitComponent>()) continue;
                var spawner = visitorDefinition.Components.Get<RandomVisitComponent>();
                if (spawner.Chance < GameContext.RandomSource.NextFloat(0.0f, 1.0f)) continue;
                if (!spawner.CanSpawn(this, facade)) continue;
                if (spawner.Spawner.IsNullOrEmpty()) continue;

                var totemCandidates = new Lyst<Totem>();
                if (!this.TryGetValidTotemsOfType(visitorDefinition.HomeTotemCode, totemCandidates)) continue;
                
                if (!this.TrySpawnVillagerAtTotem(totemCandidates.First(), spawner.Spawner)) continue;

                this.activeRandomVisitors.Add(visitorDefinition.Code);
                this.activeRandomVisitorArrivalDay.Add(visitorDefinition.Code, facade.DayNightCycle().Day);
            }
        }

        /// <summary>
        /// A visitor leaves once its arrival day plus MaxStay is below the next day. Example:
        /// arrival on day 10 with MaxStay 3 keeps it through day 12 and sends it off on day 13.
        /// Visitors with a home totem are expired at once; the others are asked to leave town.
        /// </summary>
        private void RandomVisitorDepartures(IDirectorUniverseFacade facade) {
            var leavers = new Lyst<Villager>();
            if (this.activeRandomVisitors.Count <= 0) return;
            foreach (var active in this.activeRandomVisitors) {
                if (!this.TryGetVillagerByCode(active, out Villager visitor)) continue;
                if (!this.activeRandomVisitorArrivalDay.ContainsKey(active)) continue;
                if (!visitor.Definition.Components.Contains<RandomVisitComponent>()) continue;
                var spawner = visitor.Definition.Components.Get<RandomVisitComponent>();
                
                if (this.activeRandomVisitorArrivalDay[active] + spawner.MaxStay >= facade.DayNightCycle().Day + 1) continue;
                leavers.Add(visitor);
            }
            foreach (var unlucky in leavers) {
                this.activeRandomVisitors.Remove(unlucky.Definition.Code);
                this.activeRandomVisitorArrivalDay.Remove(unlucky.Definition.Code);
                if (unlucky.HomeTotem != null)
                    unlucky.Expired = true;
                else
                    unlucky.PrepareToLeaveTown();
                Console.WriteLine("## " + unlucky.Definition.Code + " is departing ##");
            }
        }

        /// <summary>
        /// Swaps the VIP merchant each night. Yesterday's stall is removed, then a random valid VIP
        /// totem with a tier of 0 or more gets a new VIP tile, placed one step in front of the
        /// totem tile with the same variant.
        /// </summary>
        private void RandomVIPMerchant(IDirectorUniverseFacade facade) {
            // If a merchant is here, despawn them.
            if (this._currentVIPMerchant != null) {
                var previousTile = GameContext.TileDatabase.GetTileConfiguration(this._currentVIPMerchant.VIPMerchantTile);
                // The stall position is recomputed from the saved location and variant: the offset
                // (0,0,-2) plus the merchant's StallOffset, rotated like the tile. The location
                // and variant saved at the end of this method are what let this removal find the
                // stall.
                var spawnPoint = this._currentVIPMerchantLocation + previousTile.RotatePosition(previousTile.Rotation(this._currentVIPMerchantVariant), (new Vector3I(0, 0, -2)) + this._currentVIPMerchant.StallOffset);
                facade.RemoveMerchant(spawnPoint, true);
                this._currentVIPMerchant = null;
            }

            // Get a list of available totems.
            var totemCandidates = new Lyst<Totem>();
            if (!this.TryGetValidTotemsOfType("dornenor.totem.workplace.VIPMerchant", totemCandidates)) return;

            var locationCandidates = new Lyst<Vector3I>();
            foreach (var t in totemCandidates) {
                if (t.GetTier() < 0) continue;
                locationCandidates.Add(t.Location());
            }
            if (locationCandidates.Count <= 0) return;

            // Pick a random one and try to place the VIP.
            var vipLocation = GameContext.RandomSource.Pick(locationCandidates);

            Tile tile;
            if (!facade.ReadTile(vipLocation, TileAccessFlags.SynchronousWait, ChunkFetchKind.Synchronous, EntityId.NullEntityId, out tile)) {
                Logger.WriteLine("VIP can't read tile at: " + vipLocation);
                return;
            }

            MerchantDefinition vip;
            if (this._spawnSpecificMerchant.IsNullOrEmpty()) {
                // Random VIPs are drawn again until one either needs no global or has its global
                // set to true in Globals.
                do {
                    vip = GameContext.MerchantDatabase.GetRandomVIP();
                    var global = false;
                    if (vip.VIPMerchantGlobal.IsNullOrEmpty() || (this.Globals.TryGetValue(vip.VIPMerchantGlobal, out global) && global)) break;
                } while (true);
            } else {
                vip = GameContext.MerchantDatabase.Get(this._spawnSpecificMerchant);
            }
            var tileConfig = GameContext.TileDatabase.GetTileConfiguration(vip.VIPMerchantTile);
            // The VIP tile takes the totem tile's variant, so it shares that tile's rotation, and
            // GetFront gives the cell in front of the totem tile.
            var vipTile = tileConfig.MakeTile(tile.Variant());
            if (!facade.CanServerPlaceTile(vipLocation + tile.Configuration.GetFront(tile.Variant()), vipTile, TileAccessFlags.SynchronousWait, ChunkFetchKind.Synchronous, EntityId.NullEntityId)) {
                Logger.WriteLine("VIP can't place tile at: " + (vipLocation + tile.Configuration.GetFront(tile.Variant())));
                return;
            }

            facade.ServerPlaceTile(vipLocation + tile.Configuration.GetFront(tile.Variant()), vipTile, TileAccessFlags.SynchronousWait, ChunkFetchKind.Synchronous, EntityId.NullEntityId);
            this._currentVIPMerchant = vip;
            this._currentVIPMerchantLocation = vipLocation + tile.Configuration.GetFront(tile.Variant());
            this._currentVIPMerchantVariant = vipTile.Variant();
        }

        /// <summary>
        /// Saves the postman state; the active visitor list with arrival days under key and
        /// key+"days", trimmed like SaveTotems; and the VIP code (empty when none), location and
        /// variant.
        /// </summary>
        private void StoreRandomVisitors() {
            // Save Postman state
            var postmen = this._persistenceBlob.Get().FetchBlob("postmen");
            postmen.SetString("lastPostman", this._lastPostman);
            postmen.SetLong("lastDay", this._lastPostman_day);

            // Save active visitors
            var randomVisitors = this._persistenceBlob.Get().FetchBlob("randomVisitors");
            var max = (int)randomVisitors.GetLong("count", -1);
            while (max > this.activeRandomVisitors.Count) {
                max--;
                randomVisitors.Delete(IntegerStrings.ToString(max));
                randomVisitors.Delete(IntegerStrings.ToString(max)+"days");
            }
            for (var id = 0; id < this.activeRandomVisitors.Count; id++) {
                randomVisitors.SetString(IntegerStrings.ToString(id), this.activeRandomVisitors[id]);
                randomVisitors.SetLong(IntegerStrings.ToString(id)+"days", activeRandomVisitorArrivalDay[this.activeRandomVisitors[id]]);
            }
            randomVisitors.SetLong("count", this.activeRandomVisitors.Count);

            // Save VIP state
            var vips = this._persistenceBlob.Get().FetchBlob("vips");
            if (_currentVIPMerchant != null) vips.SetString("merchantCode", _currentVIPMerchant.Code); else vips.SetString("merchantCode", "");
            vips.FetchBlob("location").SetVector3I(this._currentVIPMerchantLocation);
            vips.SetLong("variant", this._currentVIPMerchantVariant);
        }

        /// <summary>
        /// Postman and VIP state are loaded first because the method returns early when no visitors
        /// are stored. Entries with empty codes are skipped.
        /// </summary>
        private void LoadRandomVisitors() {
            // Load Postman state
            var postmen = this._persistenceBlob.Get().FetchBlob("postmen");
            this._lastPostman = postmen.GetString("lastPostman", "");
            this._lastPostman_day = (int)postmen.GetLong("lastDay", -1);
            
            // Load VIP state
            var vip = this._persistenceBlob.Get().FetchBlob("vips");
            var vi = vip.GetString("merchantCode", "");
            if (!vi.IsNullOrEmpty()) {
                _currentVIPMerchant = GameContext.MerchantDatabase.Get(vi);
            }
            this._currentVIPMerchantLocation = vip.Contains("location") ? vip.FetchBlob("location").GetVector3I() : Vector3I.Zero;
            this._currentVIPMerchantVariant = (uint)vip.GetLong("variant", 0);

            // Load active Visitors.
            var randomVisitors = this._persistenceBlob.Get().FetchBlob("randomVisitors");
            var max = (int)randomVisitors.GetLong("count", -1);
            if (max <= 0) return;
            
            for (var id = 0; id < max; id++) {
                var code = randomVisitors.GetString(IntegerStrings.ToString(id), "");
                var days = (int)randomVisitors.GetLong(IntegerStrings.ToString(id) + "days", 0);
                if (code.IsNullOrEmpty()) continue;
                this.activeRandomVisitors.Add(code);
                this.activeRandomVisitorArrivalDay.Add(code,days);
            }
            
        }

        /// <summary>
        /// Runs only while the PostmanSpawning global is true. A postman still present is expired,
        /// then the waiting rule applies. Example: a last visit on day 10 gives no postman on day
        /// 11, a coin flip on days 12 and 13, and a new postman from day 14. The new postman spawns
        /// through its spawner tile at the airship landing.
        /// </summary>
        public void PostmanVisitNightUpdate(IDirectorUniverseFacade facade) {
            bool pos;
            if (!this.Globals.TryGetValue("PostmanSpawning", out pos) || !pos) return;
            Villager v;
            if (!this._lastPostman.IsNullOrEmpty() && this.TryGetVillagerByCode(this._lastPostman, out v)) {
                Logger.WriteLine("Trying to expire postman, as they survived to night transition.");
                v.Expire();
            }
            var day = facade.DayNightCycle().Day;
            if (this._lastPostman_day > 0) {
                if (day <= this._lastPostman_day + 1) {
                    return;
                } else if(day <= this._lastPostman_day + 3){
                    if(GameContext.RandomSource.NextBool()) { 
                        return; // don't send a postman for 2 days, unless they want to.
                    }
                }
            }


            VillagerDefinition newPostman;
            // Draws again until the code differs from the previous postman. The last code and day
            // are recorded only after a successful spawn.
            do {
                newPostman = ServerContext.VillagerDefinitionDatabase.GetRandomPostmen();
            } while (newPostman.Code == this._lastPostman);
            Logger.WriteLine(newPostman.Code + " is getting mail from the village.");

            Totem depot;
            if (!this.TryGetValidAirshipLanding(out depot)) {
                Logger.WriteLine(newPostman.Code + " was unable to find a valid airship totem.");
                return; // Postman was not spawned.
            }

            var spawner = newPostman.Components.Get<RandomVisitComponent>();
            if (!this.TrySpawnVillagerAtTotem(depot, spawner.Spawner)) {
                Logger.WriteLine(newPostman.Code + " was unable to spawn at the selected airship totem.");
                return;
            }

            this._lastPostman = newPostman.Code;
            this._lastPostman_day = facade.DayNightCycle().Day;
        }

        /// <summary>
        /// Respawns each static definition that no villager matches, counting expired villagers
        /// too, comparing definitions with !=. With an airship landing the definition is spawned
        /// inside it; otherwise a random waypoint of any kind is used, and with neither the whole
        /// check stops.
        /// </summary>
        public void CheckForStaticVillagersAndRespawnThemIfMissing() {
            Logger.WriteLine("Checking for static villagers.");
            Totem airshipLanding;
            TryGetValidAirshipLanding(out airshipLanding);
            foreach (var villager in ServerContext.VillagerDefinitionDatabase.StaticSpawns) {
                var present = false;
                foreach (var pair in this._villagers) {
                    if (pair.Value.Definition != villager) {
                        continue;
                    }
                    present = true;
                    break;
                }
                if (present) {
                    continue;
                }

                Logger.WriteLine("Attempting to respawn villager: " + villager.Code + ". They did not exist at night transition.");
                if (airshipLanding != null) {
                    if (!TrySpawnVillagerAtTotem(airshipLanding, villager)) {
                        Logger.WriteLine("Failed to respawn villager: " + villager.Code + ". Was unable to spawn at airship totem.");
                    }
                } else {
                    var waypoint = this.WaypointManager.PathFinder.GetAnyRandomWaypoint(WaypointDatabase.Any);
                    if (waypoint != null) {
                        var definition = BlobAllocator.Blob(true);
                        definition.SetString("code", villager.Code);
                        if (!this.TrySpawnVillagerAtPointWithoutSpawner(waypoint.Position, definition)) {
                            Logger.WriteLine("Failed to respawn villager: " + villager.Code + ". Was unable to spawn at random waypoint.");
                        }
                    } else {
                        Logger.WriteLine("Could not spawn any static villager as there was no airship totem and there were no waypoints to spawn them at.");
                        return;
                    }
                }
            }
        }

        internal void BumpGatherables() {
            this.GatherableBump = this.GatherableBump + 1;
        }

        /// <summary>
        /// For every villager that has reputation mails, sends each mail whose
        /// RepQuestMailComponent requirement is met by the player's reputation with that villager.
        /// </summary>
        public void SendAllReputationMailToPlayer(PlayerEntityLogic player) {
            foreach (var villager in this._villagers.Values) {
                List<MailDefinition> mails;
                
                if (!GameContext.MailDatabase.ReputationMails.TryGetValue(villager.GetCode(), out mails)) continue;

                var rep = player.Reputation.GetReputation(villager.GetNameCode());
                foreach (var mail in mails) {
                    var mailItem = GameContext.MailDatabase.CreateMail(mail.Code);
                    if (mail.Components.Get<RepQuestMailComponent>().Reputation.Meets(rep)) {
                        VillageDirector.UniverseFacade.SendMail(player.Uid(), mailItem, true);
                    }
                }
            }
        }

        /// <summary>
        /// Deletes and rewrites the unlocks blob, then returns the unlocks that the database
        /// reports as new.
        /// </summary>
        public List<Pair<Item,ShippingUnlockNotificationShow>> StoreUnlocks() {
            this._persistenceBlob.Get().Delete("unlocks");
            UnlockDatabase.Store(this._persistenceBlob.Get().FetchBlob("unlocks"));
            return UnlockDatabase.GetNewUnlocks();
        }

        public Blob GetUnlocks() {
            return this._persistenceBlob.Get().FetchBlob("unlocks");
        }

        /// <summary>
        /// An unknown template code throws; a known one resets on its next Update.
        /// </summary>
        public void RequestOffmapReset(string offmapTemplateCode) {
            OffmapReset reset;
            if (!this._offmapTemplates.TryGetValue(offmapTemplateCode, out reset)) throw new Exception("Failed to find offmap template for code " + offmapTemplateCode);
            reset.RequestReset();
        }

        /// <summary>
        /// Picks a random forested region and places the tile there only if the point reads as sky
        /// and the server allows it; no other region is tried when this fails.
        /// </summary>
        public bool TrySpawnTileInForest(string tileCode) {
            var p = ForestedRegions[GameContext.RandomSource.Next(ForestedRegions.Count)];
            Tile tile;
            if (!this.VillageDirector.UniverseFacade.ReadTile(p, TileAccessFlags.SynchronousWait, ChunkFetchKind.LivingWorld, EntityId.NullEntityId, out tile) || tile.Configuration.Code != Constants.SkyCode) {
                return false;
            }

            var configuration = GameContext.TileDatabase.GetTileConfiguration(tileCode);
            var placable = configuration.MakeTile();
            if (!this.VillageDirector.UniverseFacade.CanServerPlaceTile(p, placable, TileAccessFlags.SynchronousWait, ChunkFetchKind.LivingWorld, EntityId.NullEntityId)) {
                return false;
            }

            Console.WriteLine("Placing tile in Forest: " + tileCode);
            this.VillageDirector.UniverseFacade.ServerPlaceTile(p, placable, TileAccessFlags.SynchronousWait, ChunkFetchKind.LivingWorld, EntityId.NullEntityId);
            return true;
        }

        /// <summary>
        /// Builds the mine structure's world transform from its epoch, location, origin and offset,
        /// shuffles its TileSpawnLoc markers and tries each one: first the marker itself, then up
        /// to five cells along +X, +Z, -X, -Z, +Y and -Y. Returns true on the first placement, and
        /// false if the structure is absent or every probe fails.
        /// </summary>
        public bool TrySpawnTileInMine(string tileCode) {
            StructureTemplate template;
            Vector3I location;
            uint epoch;
            var facade = VillageDirector.UniverseFacade;
            if (facade.QueryWorldGenStructureData("dornenor.structure.mine.Mine", out template, out location, out epoch)) {
                Vector3I origin, min, max;
                Matrix4I transform;
                template.GetTransform(epoch, out origin, out transform, out min, out max);
                transform = transform.Translate(new Vector4I(location + origin + template.Offset, 0));
                var tile = GameContext.TileDatabase.GetTileConfiguration(tileCode).MakeTile();
                var spawns = template.Markers[StructureTemplate.Marker.TileSpawnLoc].ToList();
                GameContext.RandomSource.Shuffle(spawns);
                for (int i = 0; i < spawns.Count; i++) {
                    var world = transform.ApplyW1(spawns[i]);
                    if (facade.CanServerPlaceTile(world, tile, TileAccessFlags.None, ChunkFetchKind.LivingWorld, EntityId.NullEntityId)) {
                        facade.ServerPlaceTile(world, tile, TileAccessFlags.None, ChunkFetchKind.LivingWorld, EntityId.NullEntityId);
                        Console.WriteLine("Spawned at " + world);
                        return true;
                    } else {
                        if (TryPlaceTileInLine(tile, world, Vector3I.UnitX, facade)) return true;
                        if (TryPlaceTileInLine(tile, world, Vector3I.UnitZ, facade)) return true;
                        if (TryPlaceTileInLine(tile, world, Vector3I.AntiUnitX, facade)) return true;
                        if (TryPlaceTileInLine(tile, world, Vector3I.AntiUnitZ, facade)) return true;
                        if (TryPlaceTileInLine(tile, world, Vector3I.UnitY, facade)) return true;
                        if (TryPlaceTileInLine(tile, world, Vector3I.AntiUnitY, facade)) return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Teleports to one randomly chosen marker of the given type, one unit above it. The loop
        /// returns on its first element, so a single shuffled marker is used. Returns false when
        /// the structure or its markers are missing.
        /// </summary>
        public bool TeleportVillagerToMarker(Villager v, string templateCode, StructureTemplate.Marker markerType = StructureTemplate.Marker.QuestLocation) {
            StructureTemplate template;
            Vector3I location;
            uint epoch;
            var facade = VillageDirector.UniverseFacade;
            if (facade.QueryWorldGenStructureData(templateCode, out template, out location, out epoch)) {
                Vector3I origin, min, max;
                Matrix4I transform;
                template.GetTransform(epoch, out origin, out transform, out min, out max);
                transform = transform.Translate(new Vector4I(location + origin + template.Offset, 0));
                var spawns = template.Markers[markerType].ToList();
                GameContext.RandomSource.Shuffle(spawns);
                foreach (var spawn in spawns) {
                    var world = transform.ApplyW1(spawn);
                    v.Teleport(world.ToVector3D() + Vector3D.UnitY);
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Steps away from start before each test, so start itself is not tested again. range runs
        /// 4, 3, 2, 1, 0, giving five probes from start+mod up to start+5·mod.
        /// </summary>
        public bool TryPlaceTileInLine(Tile tile, Vector3I start, Vector3I mod, IDirectorUniverseFacade facade) {
            var p = start;
            var range = 4;
            do {
                p += mod;
                if (facade.CanServerPlaceTile(p, tile, TileAccessFlags.None, ChunkFetchKind.LivingWorld, EntityId.NullEntityId)) {
                    facade.ServerPlaceTile(p, tile, TileAccessFlags.None, ChunkFetchKind.LivingWorld, EntityId.NullEntityId);
                    Console.WriteLine("Placed at " + p);
                    return true;
                }
                range--;
            } while (range >= 0);
            return false;
        }

        /// <summary>
        /// The forced code stays in memory and is used by each later RandomVIPMerchant call until
        /// it is set again.
        /// </summary>
        public void SetForcedVIPmerchant(string code) {
            Console.WriteLine("setForcedVIPmerchant: " + code);
            this._spawnSpecificMerchant = code;
        }

        /// <summary>
        /// Clears the villager's own quest and removes its mark, then clears and unmarks every
        /// other giver whose quest involves this villager. Those ids are collected first because
        /// the set cannot change while it is enumerated.
        /// </summary>
        public void ExpireQuestsInvolvingVillager(Villager villager) {
            if (villager.ActiveQuest != null) {
                villager.SetActiveQuest(null);
                this._currentQuestGivers.Remove(villager.Id);
            }
            var temp = new List<VillagerId>();
            foreach (var id in this._currentQuestGivers) {
                if (id == villager.Id) {
                    continue;
                }
                Villager otherVillager;
                if (!this._villagers.TryGetValue(id, out otherVillager)) {
                    continue;
                }
                if (otherVillager.ActiveQuest == null || !otherVillager.ActiveQuest.ContainsVillager(villager)) {
                    continue;
                }
                otherVillager.SetActiveQuest(null);
                temp.Add(id);
            }
            foreach (var id in temp) this._currentQuestGivers.Remove(id);
        }

        /// <summary>
        /// Tracks one offmap template's reset. A scheduled reset on ResetDay, once the first season
        /// has passed, or a manual RequestReset drops the template's chunks and expires the
        /// villagers it lists.
        /// </summary>
        private class OffmapReset {
            private readonly OffmapTemplate _template;
            private PhaseGate _resetGate;
            private bool _resetRequested;
            private readonly int _iteration;

            public OffmapReset(OffmapTemplate template) {
                this._template = template;
                this._resetRequested = false;
                this._resetGate = new PhaseGate(0, Constants.OffmapResetPhase);
            }

            public void RequestReset() {
                this._resetRequested = true;
            }

            public void Update(IDirectorUniverseFacade facade, Village village, Timestep step) {
                var dnc = facade.DayNightCycle();
                // Scheduled resets wait until at least one full season has passed and need a
                // positive ResetDay. The +1 shifts GetCalendarDayOfSeason before it is compared
                // with ResetDay and ResetDay + 1.
                if (dnc.Day >= Constants.DaysPerSeason && _template.ResetDay > 0) {
                    if (FestivalDatabase.IsBetween(dnc.GetCalendarDayOfSeason() + 1, _template.ResetDay, _template.ResetDay + 1)) {
                        if (this._resetGate.CheckAndUpdate(dnc)) {
                            _resetRequested = true;
                            if (_template.NotifyReset) {
                                bool global;
                                // When NotifyReset is set, players are told, unless a
                                // NotifyResetGlobal is named and is not true in Globals.
                                if (_template.NotifyResetGlobal.IsNullOrEmpty() || village.Globals.TryGetValue(_template.NotifyResetGlobal, out global) && global) NotifyPlayers(village, step, _template.ResetNotificationCode);
                            }
                        }
                    }
                }

                if (this._resetRequested) {
                    var origin = _template.GetOffsetWorldLocation(facade.GetWorldGenInfo());
                    var loc = origin + _template.Template.Offset;
                    // The dropped region runs from loc to the last block inside the template.
                    // Example: with dimensions (32, 16, 32), the upper key is built from loc +
                    // (31, 15, 31).
                    var region = new DroppedChunkRegion(new ChunkKey(loc), new ChunkKey(loc + _template.Template.Dimensions - Vector3I.One));
                    facade.DropChunks(region);
                    this._resetRequested = false;

                    if (_template.VillagersToReset != null) {
                        Logger.WriteLine("Expiring villagers due to reset for " + _template.Code);
                        // Villagers are looked up by code through the director's village, not the
                        // village passed in, and Expire is called on them directly.
                        foreach (var name in _template.VillagersToReset) {
                            Villager villager;
                            if (ServerContext.VillageDirector.Village.TryGetVillagerByCode(name, out villager)) villager.Expire();
                        }
                    }
                }
            }

            private static void NotifyPlayers(Village village, Timestep step, string notificationCode) {
                var note = GameContext.NotificationDatabase.CreateNotificationFromCode(notificationCode, step, NotificationParams.EmptyParams, true);
                village.NotifyPlayers(note);
            }
        }
    }
}
