/*
 * Keeps a catchable tile, a bug, present at one fixed tile location and tied to this entity.
 * Update throttles itself, reads the tile, and after the day-night transition runs a daily visit
 * that may request a spawn or a recycle. A spawn places or replaces the tile and makes this entity
 * its owner, while a recycle stores the persistence data and hands it to the gathering database.
 * Any failure sets _requestDespawn, and PostUpdate then removes the tile and clears _alive. Store
 * and Restore keep the logic blob, while StorePersistenceData and RestoreFromPersistedData carry
 * the full flag set, so a restored bug is forced through its next update.
 */
using System;
using Plukit.Base;
using Dornenor.Core;
using Dornenor.Items;
using Dornenor.Logic;
using Dornenor.Sky;
using Dornenor.Tiles;
using Dornenor.TileStates;

namespace Dornenor.Gatherables
{
    public class BugEntityLogic : EntityLogic
    {
        private readonly Entity _entity;
        /// <summary>
        /// Sub-blob "logic" of the entity blob; Store writes into it and Restore reads from it.
        /// </summary>
        private readonly Blob _blob;
        private Heading _heading;
        /// <summary>
        /// Set whenever stored state may have changed; Store writes only while it is set and then
        /// clears it.
        /// </summary>
        private bool _needsStore;
        public Vector3I TileLocation;
        /// <summary>
        /// Centre of the tile plus its vertical offset, refreshed while alive and returned by
        /// GetTileCenter.
        /// </summary>
        private Vector3D _tileCenter;
        /// <summary>
        /// _requestSpawn asks Update to place the tile. _requestDespawn asks PostUpdate to remove
        /// it, and until PostUpdate clears it, it blocks any spawn and ends each Update early.
        /// </summary>
        private bool _requestSpawn;
        private bool _requestDespawn;
        private TileConfiguration _configuration;
        private uint _variant;
        /// <summary>
        /// Starts at UpdatesPerRead so the first pass that gets past the throttle reads the tile at
        /// once.
        /// </summary>
        private int _readTick = 100;
        private const int TicksPerUpdate = 100;
        private const int UpdatesPerRead = 100;
        /// <summary>
        /// _recycle marks that AttemptRecycle succeeded, so the next spawn replaces the existing
        /// tile instead of placing a new one; _attemptRecycle asks Update to try that.
        /// </summary>
        private bool _recycle;
        private bool _attemptRecycle;
        /// <summary>
        /// Day of the last daily visit, or NoPreviousDay until one is known.
        /// </summary>
        private int _prevDay;
        private bool _alive;
        private bool _forceVisit;
        private const int NoPreviousDay = -1;
        /// <summary>
        /// Set by RestoreFromPersistedData so the first PostUpdate with a cached tile looks for
        /// other bugs at the same location.
        /// </summary>
        private bool _checkForDupes;
        /// <summary>
        /// Last seen village GatherableBump value; a change makes a living bug recycle.
        /// </summary>
        private int _gatherableBump;
        private int _updateTick;
        /// <summary>
        /// Last tile read at TileLocation; its default value has a null Configuration, which forces
        /// a read.
        /// </summary>
        private Tile _cachedTile;
        
        /// <summary>
        /// Binds to the entity's "logic" blob and starts with no known previous day, leaving that
        /// to the first restore or update.
        /// </summary>
        public BugEntityLogic(Entity entity)
        {
            _entity = entity;
            _blob = entity.Blob.FetchBlob("logic");
            _needsStore = true;
            _entity.Physics.PriorityChunkRadius(0, ChunkFetchKind.NonPlayerEntityChunkRadiusHint, EntityId.NullEntityId);
            _prevDay = NoPreviousDay;
        }

        /// <summary>
        /// Sets up physics from the "position" and "velocity" blobs of the arguments, makes the
        /// entity physicsless, then reads the tile settings from "config" through Reconstruct.
        /// </summary>
        public override void Construct(Blob arguments, EntityUniverseFacade facade)
        {
            _heading = default(Heading);
            _entity.Physics.Construct(arguments.GetBlob("position").GetVector3D(), arguments.GetBlob("velocity").GetVector3D());
            _entity.Physics.MakePhysicsless();
            var config = arguments.FetchBlob("config");
            Reconstruct(config, facade);
        }
        
        /// <summary>
        /// Reads which tile and variant to spawn and where. A spawn is requested unless
        /// "ignoreSpawn" is true, and "forceVisit" can only turn _forceVisit on, never off.
        /// </summary>
        public void Reconstruct(Blob config, EntityUniverseFacade facade)
        {

            var code = config.GetString("tileCode");
            _configuration = GameContext.TileDatabase.GetTileConfiguration(code);
            _variant = (uint)config.GetLong("tileVariant");

            TileLocation = config.GetBlob("tileLocation").GetVector3I();
            if (config.GetBool("forceVisit", false))
                _forceVisit = true;
            _requestSpawn = !config.GetBool("ignoreSpawn", false);

            _needsStore = true;
        }

        public override void PreUpdate(Timestep timestep, EntityUniverseFacade facade)
        {
            //Buglogic doesn't do prepudate.
        }

        /// <summary>
        /// Unless a visit is forced, the body runs at most once per 101 calls. It then reads the
        /// tile and handles a pending recycle, a pending spawn, the alive checks and finally the
        /// daily visit, in that order, and each step can end the pass by requesting a despawn.
        /// </summary>
        public override void Update(Timestep timestep, EntityUniverseFacade facade)
        {
            var cycle = facade.DayNightCycle();
            // A visit is due once the day differs from the last visited day and the phase has
            // reached the transition; e.g. prevDay 4, day 5, phase past the transition gives a
            // visit with daysPassed 1.
            bool doDailyVisit = (_prevDay != cycle.Day && cycle.Phase >= Constants.TransitionPhase) || _forceVisit;
            // If the last visited day is more than TicksPerUpdate (100) days away, as with
            // NoPreviousDay on any day past 99, it is snapped to today, so a visit computed above
            // gets daysPassed 0.
            if (Math.Abs((long)cycle.Day - _prevDay) > TicksPerUpdate)
                _prevDay = cycle.Day;


            // Only the server watches the village bump; a change makes a living bug try to
            // recycle.
            if (facade.IsServer())
            {
                var newBump = ServerContext.VillageDirector.Village.GatherableBump;
                if(_gatherableBump != ServerContext.VillageDirector.Village.GatherableBump)
                {
                    _gatherableBump = newBump;
                    if (_alive)
                    {
                        ForceAttemptRecycle();
                    }
                }
            }

            // Nothing pending and not alive: the entity idles without touching the world.
            if (!doDailyVisit && !_alive && !_requestSpawn && !_attemptRecycle)
                return;

            // Throttle: _updateTick counts 0 to 100, so without a forced visit the rest runs on
            // every 101st call, after which the counter resets.
            if (!_forceVisit)
            {
                if (_updateTick++ < UpdatesPerRead)
                {
                    return;
                }
                _updateTick = 0;
            }

            // The tile is re-read every 101 passes that reach here, and at once when nothing is
            // cached, a recycle is pending or a visit is due. A missing tile ends the pass with
            // every request kept for later.
            if (_readTick++ >= UpdatesPerRead || _cachedTile.Configuration == null || _attemptRecycle || doDailyVisit)
            {//Do read tasks
                _readTick = 0;
                Vector3I location;
                bool tileExists = facade.FindReadCompoundTileCore(TileLocation, TileAccessFlags.None,
                    ChunkFetchKind.LivingWorld, EntityId.NullEntityId, out location, out _cachedTile);
                if (!tileExists)
                {
                    return;
                }
            }

            // The current state is stored into a fresh blob and offered to AttemptRecycle;
            // _requestSpawn is cleared first, so the stored "spawn" flag is false. On success the
            // entity is rebuilt from that blob, and on failure a despawn is requested.
            if (_attemptRecycle)
            {
                _requestSpawn = false;
                _attemptRecycle = false;
                var data = BlobAllocator.Blob(true);
                StorePersistenceData(data);
                if (AttemptRecycle(data, facade))//keep alive
                {
                    _entity.Construct(data, facade);
                    Blob.Deallocate(ref data);
                }
                else//despawn
                {
                    Blob.Deallocate(ref data);
                    _requestDespawn = true;
                    return;
                }
            }

            // The tile is read again, and something is placed only if the location does not
            // already hold this bug's tile configuration.
            if (_requestSpawn && !_requestDespawn)
            {
                _requestSpawn = false;
                Vector3I location;
                if (!facade.FindReadCompoundTileCore(TileLocation, TileAccessFlags.None, ChunkFetchKind.LivingWorld, EntityId.NullEntityId, out location, out _cachedTile))
                    return;
                
                //Do update tasks.
                if (!ReferenceEquals(_configuration, _cachedTile.Configuration))
                {
                    TileStateEntityLogic tileStateEntityLogic;
                    // Another tile-state logic at the spot blocks the spawn unless it is a
                    // catchable one and this is a recycle, which takes that catchable over.
                    if (facade.TryFetchTileStateEntityLogic(TileLocation, TileAccessFlags.None, ChunkFetchKind.LivingWorld,
                        EntityId.NullEntityId, out tileStateEntityLogic) && (tileStateEntityLogic as CatchableTileStateEntityLogic == null || !_recycle))
                    {
                        _requestDespawn = true;
                        return;
                    }

                    var newTile = _configuration.MakeTile(_variant);

                    // The suppression map comes from a pool and is cleared and released whatever
                    // CanCreateCatchableTile returned.
                    var suppressions = Allocator.TileVector3IMap.Allocate();
                    var canCreate = GameContext.GatheringDatabase.CanCreateCatchableTile(facade, _configuration, TileLocation,
                        suppressions, _recycle, ChunkFetchKind.LivingWorld, EntityId.NullEntityId);
                    suppressions.Clear();
                    Allocator.TileVector3IMap.Release(ref suppressions);

                    if (!canCreate)
                    {
                        _requestDespawn = true;
                        _recycle = false;
                        return;
                    }

                    // Recycle path: the existing catchable logic is kept alive and the tile is
                    // replaced, without the changed-chunk subscription, using an owner blob that
                    // names this entity, its tile code and its variant.
                    if (_recycle)
                    {
                        var catchableTileStateEntityLogic = tileStateEntityLogic as CatchableTileStateEntityLogic;
                        if (catchableTileStateEntityLogic != null)
                            catchableTileStateEntityLogic.KeepAlive();


                        var blob = BlobAllocator.Blob(true);
                        blob.SetLong("owner", _entity.Id.Id);
                        blob.SetString("tile", _configuration.Code);
                        blob.SetLong("variant", _variant);
                        facade.ReplaceTile(null, TileLocation, newTile, blob, TileAccessFlags.SuppressChangedChunkSubscription,
                            ChunkFetchKind.LivingWorld, EntityId.NullEntityId);
                        Blob.Deallocate(ref blob);
                        _alive = true;
                        _needsStore = true;
                    }
                    else
                    {
                        // Fresh spawn: the tile is placed and the catchable logic created for it
                        // gets this entity as owner; if no such logic appears, a despawn undoes
                        // the placement.
                        facade.ServerPlaceTile(TileLocation, newTile, TileAccessFlags.None, ChunkFetchKind.LivingWorld, EntityId.NullEntityId);
                        var catchableLogic = facade.FetchTileStateEntityLogic(TileLocation, TileAccessFlags.None, ChunkFetchKind.LivingWorld,
                            EntityId.NullEntityId) as CatchableTileStateEntityLogic;
                        if (catchableLogic == null)
                        {
                            _requestDespawn = true;
                        }
                        else
                        {
                            catchableLogic.SetOwner(_entity);
                            _alive = true;
                            _needsStore = true;
                        }
                    }

                    // The cache takes the new tile only when the spawn stuck; _recycle is cleared
                    // either way so later spawns place fresh tiles.
                    if (!_requestDespawn)
                        _cachedTile = newTile;
                    _recycle = false;
                }
            }

            // PostUpdate does the removal; nothing else runs while a despawn is pending.
            if (_requestDespawn)
                return;

            // A different configuration or variant at the location, or a catchable logic owned by
            // another entity, requests a despawn. The centre is still refreshed before the pass
            // ends.
            if (_alive)
            {
                if (!ReferenceEquals(_cachedTile.Configuration, _configuration) ||
                    _variant != _cachedTile.Variant())
                {
                    _requestDespawn = true;
                }
                else
                {
                    var logic = facade.FetchTileStateEntityLogic(TileLocation, TileAccessFlags.None, ChunkFetchKind.LivingWorld, EntityId.NullEntityId);
                    if(!(logic is CatchableTileStateEntityLogic) || !IsCoupled(logic as CatchableTileStateEntityLogic))
                    {
                        _requestDespawn = true;
                    }
                }

                // The stored centre is the tile centre raised by only the Y part of the tile
                // offset; a change marks the state for storing.
                var newCenter = _cachedTile.Configuration.TileCenter(TileLocation, _cachedTile.Variant());
                Vector3F offset;
                if (facade.TileOffset(TileLocation, TileAccessFlags.None, ChunkFetchKind.LivingWorld,
                    EntityId.NullEntityId, out offset))
                    newCenter += new Vector3D(0, offset.Y, 0);
                if (newCenter != _tileCenter)
                {
                    _tileCenter = newCenter;
                    _needsStore = true;
                }
                if (_requestDespawn)
                    return;
            }

            // The visit uses the tile read this pass, and _prevDay moves only after it, so
            // daysPassed counts from the last visit.
            if (!doDailyVisit)
                return;
            _forceVisit = false;
            DailyVisit(facade, _cachedTile, Math.Abs(cycle.Day - _prevDay));
            _prevDay = cycle.Day;
        }

        /// <summary>
        /// Cleans up duplicates first, then handles a pending despawn. If the tile is still this
        /// bug's configuration, it is removed when allowed and the gathering database is told.
        /// Otherwise, for a dead bug with no recycle pending, a catchable tile whose logic this
        /// entity owns is removed the same way. If the tile cannot be read, the despawn stays
        /// pending for the next call.
        /// </summary>
        public override void PostUpdate(Timestep timestep, EntityUniverseFacade facade)
        {
            if (CleanupOldDupes(facade))
                return;

            if (!_requestDespawn) return;
            Tile tile;

            if(!facade.ReadTile(TileLocation, TileAccessFlags.None, ChunkFetchKind.LivingWorld, EntityId.NullEntityId, out tile))
                return;

            if (ReferenceEquals(_configuration, tile.Configuration))
            {
                if (facade.CanRemoveTile(_entity, TileLocation, TileAccessFlags.None, ChunkFetchKind.LivingWorld, EntityId.NullEntityId))
                    facade.RemoveTile(_entity, TileLocation, TileAccessFlags.SuppressChangedChunkSubscription,
                        ChunkFetchKind.LivingWorld, EntityId.NullEntityId);
                GameContext.GatheringDatabase.CatchableRemoved(_entity, facade, _configuration);
            }
            else if (!_alive && !_attemptRecycle)//If there's not a buglogic, and it's supposed to be dead, check whether a tilestate logic exists. If so, relinquish it.
            {
                if (GameContext.GatheringDatabase.IsTileCatchable(tile))
                {
                    var catchableLogic = facade.FetchTileStateEntityLogic(TileLocation, TileAccessFlags.None, ChunkFetchKind.LivingWorld, EntityId.NullEntityId) as CatchableTileStateEntityLogic;
                    if (catchableLogic!= null && catchableLogic.Owner() == _entity.Id)
                    {
                        if (facade.CanRemoveTile(_entity, TileLocation, TileAccessFlags.None, ChunkFetchKind.LivingWorld, EntityId.NullEntityId))
                            facade.RemoveTile(_entity, TileLocation, TileAccessFlags.None, ChunkFetchKind.LivingWorld, EntityId.NullEntityId);
                        GameContext.GatheringDatabase.CatchableRemoved(_entity, facade, _configuration);
                    }
                }
            }

            // Whatever was removed, the bug ends dead with no despawn pending.
            _alive = false;
            _requestDespawn = false;
            _needsStore = true;
        }
        
        /// <summary>
        /// A living bug recycles when out of conditions or when at least one day has passed. A dead
        /// bug on an open tile spawns with probability 1 - chance^daysPassed: with chance 0.5 and 2
        /// days, totalChance is 0.25 and any draw of 0.25 or more spawns, so 75%; with 0 days
        /// totalChance is 1 and no draw from NextDouble reaches it. Out of conditions, a dead bug
        /// recycles instead.
        /// </summary>
        private void DailyVisit(EntityUniverseFacade facade, Tile tile, int daysPassed)
        {
            GatherableComponent.CatchableConfig catchableConfig;
            var inConditions = GameContext.GatheringDatabase.CheckCatchableConditions(facade, tile, TileLocation, out catchableConfig);
            if (_alive)
            {
                if (!inConditions || daysPassed > 0)
                    _attemptRecycle = true;
            }
            else
            {
                if (tile.Configuration.Open)
                {
                    if (inConditions)
                    {
                        var chance = GameContext.GatheringDatabase.GetSpawnChance(TileLocation, catchableConfig);
                        var totalChance = Math.Pow(chance, daysPassed);
                        if (GameContext.RandomSource.NextDouble() >= totalChance)
                            _requestSpawn = true;
                    }
                    else
                        _attemptRecycle = true;
                }
            }
        }


        /// <summary>
        /// Writes heading, location, centre and alive flag only when something changed, and removes
        /// any "done" key from the logic blob.
        /// </summary>
        public override void Store()
        {
            if(_needsStore)
            {
                _heading.ToBlob(_blob.FetchBlob("heading"));

                _blob.FetchBlob("tileLocation").SetVector3I(TileLocation);
                _blob.FetchBlob("tileCenter").SetVector3D(_tileCenter);

                _blob.SetBool("alive", _alive);

                _blob.Delete("done");

                _needsStore = false;
            }
        }

        /// <summary>
        /// A missing "alive" key counts as alive; the state is marked so the next Store writes it
        /// back.
        /// </summary>
        public override void Restore()
        {
            _heading = Core.Heading.FromBlob(_blob.GetBlob("heading"));
            TileLocation = _blob.GetBlob("tileLocation").GetVector3I();
            _tileCenter = _blob.GetBlob("tileCenter").GetVector3D();
            _alive = _blob.GetBool("alive", true);
            _needsStore = true;
        }

        public override void Bind()
        {
        }

        public override bool Interactable()
        {
            return false;
        }

        public override void Interact(Entity entity, EntityUniverseFacade facade, ControlState main, ControlState alt)
        {
            //Can't interact.
        }

        public override bool CanChangeActiveItem()
        {
            throw new InvalidOperationException();
        }

        public override Heading Heading()
        {
            return _heading;
        }

        public override bool IsPersistent()
        {
            return true;
        }

        /// <summary>
        /// Captures everything needed to rebuild the entity: physics, every request flag ("done"
        /// holds the pending despawn), the last visited day, and a "config" blob in the shape
        /// Reconstruct reads.
        /// </summary>
        public override void StorePersistenceData(Blob data)
        {
            data.FetchBlob("position").SetVector3D(_entity.Physics.Position);
            data.FetchBlob("velocity").SetVector3D(_entity.Physics.Velocity);
            data.SetBool("attemptRecycle", _attemptRecycle);
            data.SetBool("spawn", _requestSpawn);
            data.SetBool("recycle", _recycle);
            data.SetBool("done", _requestDespawn);
            data.SetLong("prevDay", _prevDay);
            data.SetBool("alive", _alive);

            var config = data.FetchBlob("config");
            config.SetString("tileCode", _configuration.Code);
            config.SetLong("tileVariant", _variant);
            config.FetchBlob("tileLocation").SetVector3I(TileLocation);
        }

        /// <summary>
        /// Rebuilds the entity, then restores the flags. Without a stored day, _prevDay becomes
        /// today, or yesterday while still before the transition phase, so a visit still happens
        /// today once the transition is reached. The bump is taken from the village so it does not
        /// trigger a recycle right away.
        /// </summary>
        public override void RestoreFromPersistedData(Blob data, EntityUniverseFacade facade)
        {
            _entity.Construct(data, facade);
            _prevDay = (int)data.GetLong("prevDay", NoPreviousDay);
            _alive = data.GetBool("alive", true);
            _requestDespawn = data.GetBool("done");
            _attemptRecycle = data.GetBool("attemptRecycle", false);
            _requestSpawn = data.GetBool("spawn");
            _recycle = data.GetBool("recycle", false);


            var cycle = facade.DayNightCycle();
            var sampleDay = cycle.Day;

            if (_prevDay == NoPreviousDay)
            {
                _prevDay = sampleDay;
                if (cycle.Phase < Constants.TransitionPhase)
                    _prevDay--;
            }


            _gatherableBump = ServerContext.VillageDirector.Village.GatherableBump;

            // Makes the first Update skip the throttle whenever a visit is due or a spawn or
            // recycle is pending.
            _forceVisit = ((_prevDay != cycle.Day && cycle.Phase >= Constants.TransitionPhase) || _requestSpawn) || _attemptRecycle;
            _checkForDupes = true;
            _needsStore = true;
        }

        /// <summary>
        /// Runs once after a restore, as soon as a tile is cached. Each other bug at the location
        /// that does not own the catchable logic there is removed; if one was removed, this entity
        /// stays. If no other bug was removed, this entity removes itself and returns true so
        /// PostUpdate stops. With one bug or no catchable logic, nothing happens.
        /// </summary>
        private bool CleanupOldDupes(EntityUniverseFacade facade)
        {
            if (!_checkForDupes || _cachedTile.Configuration == null)
                return false;

            _checkForDupes = false;
            var bugs = Allocator.EntityLystAllocator.Allocate();
            
            try
            {
                GatheringDatabase.GetBugEntities(bugs, facade, TileLocation);
                int bugCount = bugs.Count;
                if (bugCount <= 1)
                {
                    return false;
                }

                var logic = facade.FetchTileStateEntityLogic(TileLocation, TileAccessFlags.None, ChunkFetchKind.LivingWorld, EntityId.NullEntityId) as CatchableTileStateEntityLogic;
                if (logic == null)
                {
                    return false;
                }

                bool coupledFound = false;
                foreach (var checkBug in bugs)
                {
                    if (checkBug.Id == _entity.Id || checkBug.BugEntityLogic.IsCoupled(logic))
                        continue;
                    coupledFound = true;
                    Logger.WriteLine("Removing duplicate catchable at " + TileLocation);
                    facade.RemoveEntity(checkBug.Id);
                }

                if (coupledFound)
                    return false;

                Logger.WriteLine("Removing duplicate catchable at " + TileLocation);
                facade.RemoveEntity(_entity.Id);
                return true;
            }
            finally
            {
                // The pooled list is cleared and released on every return path.
                bugs.Clear();
                Allocator.EntityLystAllocator.Release(ref bugs);
            }
            
        }

        /// <summary>
        /// Needs a "gathering" entry in the tile blob database for the stored location. A catchable
        /// with "attachOffset" has its stored position moved to the tile centre. A pending despawn
        /// ("done") refuses the recycle; otherwise the gathering database decides, and success sets
        /// _recycle for the following spawn.
        /// </summary>
        private bool AttemptRecycle(Blob data, EntityUniverseFacade facade)
        {
            var config = data.GetBlob("config");
            var tileLocation = config.GetBlob("tileLocation").GetVector3I();
            Blob catchableBlob;
            if (!TryGetCatchableBlob(tileLocation, out catchableBlob))
                return false;

            if (catchableBlob.Contains("attachOffset"))
                data.GetBlob("position").SetVector3D(tileLocation.ToTileCenterVector3D());

            if(data.GetBool("done"))
                return false;

            if (!GameContext.GatheringDatabase.AttemptImmediateRecycle(this, _configuration, tileLocation, catchableBlob, config, facade))
                return false;

            _recycle = true;
            return true;
        }

        public void ForceAttemptRecycle()
        {
            _attemptRecycle = true;
        }

        /// <summary>
        /// Only a living bug collides.
        /// </summary>
        public override bool IsCollidable()
        {
            return _alive;
        }

        public bool IsAlive()
        {
            return _alive;
        }

        private static bool TryGetCatchableBlob(Vector3I location, out Blob catchableBlob)
        {
            return ServerContext.TileBlobDatabase.TryGet("gathering", location, out catchableBlob);
        }

        /// <summary>
        /// With force, PostUpdate runs at once using the facade's step rather than waiting for the
        /// next update.
        /// </summary>
        public void Remove(EntityUniverseFacade facade, bool force)
        {
            _requestDespawn = true;
            if (force)
                PostUpdate(facade.Step, facade);
        }
        

        public Vector3D GetTileCenter()
        {
            return _tileCenter;
        }

        /// <summary>
        /// A bug is coupled to a catchable logic when that logic names this entity as owner.
        /// </summary>
        internal bool IsCoupled(CatchableTileStateEntityLogic catchableLogic)
        {
            return catchableLogic.Owner() == _entity.Id;
            
        }
    }
}
