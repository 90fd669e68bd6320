/*
 * Keeps the live entities keyed by id and drives their per-tick work: lookups, a three-phase
 * update, nearest-entity and range searches, and the create, update and delete packets that each
 * client view needs. BuildCaches takes an id-sorted snapshot of the entities and buckets them by
 * chunk key. Update and the region searches read only those snapshots, so an entity added
 * afterward is invisible to them until the next BuildCaches. Remove takes an entity out of the map
 * at once but records its id as invalidated, which Update and the region searches check. It also
 * queues the id so SendEntityPackets tells the views that knew the entity to drop it. Most other
 * lookups scan the live map directly, in map order.
 */
using System;
using System.Collections.Generic;
using Plukit.Base;
using Dornenor.Client;
using Dornenor.Collections;
using Dornenor.Data;
using Dornenor.Player;
using Dornenor.Tiles;
using Dornenor.TileStates;
using Dornenor.Trace;
using Logger = Plukit.Base.Logger;

namespace Dornenor.Logic
{
    public sealed class Entities
    {
        /// <summary>
        /// Orders wrappers by ascending numeric id, so the iteration cache and every region bucket
        /// filled from it visit entities in id order. A zero id on either side makes the comparison
        /// throw, which aborts the sort in BuildCaches.
        /// </summary>
        private class EntityIdComparer : IComparer<Wrapper<Entity>>
        {
            public int Compare(Wrapper<Entity> x, Wrapper<Entity> y)
            {
                long xi = x.Value.Id.Id;
                long yi = y.Value.Id.Id;
                if (xi == 0 || yi == 0) throw new System.Exception("Null ids in collection");
                if (xi < yi)
                {
                    return -1;
                }

                if (xi > yi)
                {
                    return 1;
                }

                return 0;
            }
        }

        /// <summary>
        /// Ids removed since the last BuildCaches. The snapshots may still hold those entities, so
        /// Update and every region search check this set and skip them. BuildCaches empties it
        /// because a removal also marks the iteration cache dirty, and the rebuild leaves those
        /// entities out.
        /// </summary>
        private readonly HashSet<EntityId> _invalidatedEntityIds = new HashSet<EntityId>();
        /// <summary>
        /// Removed ids waiting for SendEntityPackets to send deletions to the views that knew them;
        /// the queue is emptied there.
        /// </summary>
        private readonly EntityIdUniqueQueue _deletedEntityIds = new EntityIdUniqueQueue();
        /// <summary>
        /// The primary store; Dispose sets it to null.
        /// </summary>
        private EntityIdMap<Entity> _entities = new EntityIdMap<Entity>();

        /// <summary>
        /// NOTE: This is used more like a cache than a primary structure.
        /// It is currently primarily used to answer "which entities are near me?"
        /// </summary>
        private readonly ChunkKeyMap<Lyst<Wrapper<Entity>>> _entitiesRegionCache = new ChunkKeyMap<Lyst<Wrapper<Entity>>>();
        /// <summary>
        /// Pool of bucket lists reused across BuildCaches calls. Buckets are handed out by index,
        /// and the pool only grows when more distinct chunk keys are occupied than in any earlier
        /// build.
        /// </summary>
        private readonly Lyst<Lyst<Wrapper<Entity>>> _entitiesRegionCacheStore = new Lyst<Lyst<Wrapper<Entity>>>();

        /// <summary>
        /// Chunk offsets searched around a position, ordered by length from the origin outward.
        /// </summary>
        private static readonly Vector3I[] SortedRegionList;
        private static readonly EntityIdComparer Comparer;

        /// <summary>
        /// Id-sorted snapshot of the entities, rebuilt only when _iterationCacheDirty is set.
        /// Update clears the slots of entities removed mid-tick, so the snapshot can hold default
        /// wrappers until the next rebuild.
        /// </summary>
        private readonly Lyst<Wrapper<Entity>> _iterationCache = new Lyst<Wrapper<Entity>>();
        /// <summary>
        /// Set by Add and Remove so that the next BuildCaches rebuilds the snapshot.
        /// </summary>
        private bool _iterationCacheDirty;

        static Entities()
        {
            Comparer = new EntityIdComparer();
            var regions = new List<Vector3I>();
            // Builds 9 × 9 × 9 = 729 offsets in steps of 8 along each axis, from -32 to 32. The
            // loops feed the axes in swapped order, but the set is symmetric, so the result is the
            // same cube.
            for (int y = -4; y <= 4; y++) for (int x = -4; x <= 4; x++) for (int z = -4; z <= 4; z++) regions.Add(new Vector3I(z, y, x) * 8);
            // Sorted by length, the list starts with the zero offset, then the 6 face neighbours
            // at 8, the 12 edge neighbours at 8√2 and the 8 corners at 8√3. Those first 27 entries
            // form the 3 × 3 × 3 block that the fixed range searches below walk.
            regions.Sort(Vector3I.Vector3ILengthComparer.Instance);
            SortedRegionList = regions.ToArray();
        }

        /// <summary>
        /// Registers a new entity. It takes part in Update and the region searches only after the
        /// next BuildCaches. A null id or an id already present throws before any state changes.
        /// </summary>
        public void Add(Entity entity)
        {
            if (entity.Id == EntityId.NullEntityId) throw new System.Exception("Entity with id NullEntityId not allowed.");
            if (_entities.ContainsKey(entity.Id)) throw new System.Exception("Duplicate entity id: " + entity.Id);
            _entities.Add(entity.Id, entity);
            _deletedEntityIds.Remove(entity.Id); //Just in case
            // Clears any pending invalidation so that a re-added id is not skipped by the snapshot
            // readers.
            _invalidatedEntityIds.Remove(entity.Id);
            _iterationCacheDirty = true;
        }

        public bool TryGet(EntityId entityId, out Entity entity)
        {
            return _entities.TryGetValue(entityId, out entity);
        }

        /// <summary>
        /// Linear scan comparing each player logic's Uid with guid by ordinal string equality. The
        /// first match in map order wins, and non-player entities are ignored.
        /// </summary>
        public bool TryGetEntityByGUID(string guid, out Entity entity)
        {
            foreach (KeyValuePair<EntityId, Entity> pair in _entities)
            {
                PlayerEntityLogic playerEntityLogic = pair.Value.PlayerEntityLogic;
                if (playerEntityLogic != null && playerEntityLogic.Uid() == guid)
                {
                    entity = pair.Value;
                    return true;
                }
            }
            entity = null;
            return false;
        }

        /// <summary>
        /// Brings every client view up to date. Deletions for queued removed ids go first. Then
        /// each live entity gets a create, update or delete, depending on whether the view can see
        /// it and already knows its id. Each packet is built at most once per entity and cloned per
        /// view, and the original is recycled once all views are served.
        /// </summary>
        public void SendEntityPackets(Timestep step, List<ClientViewport> views)
        {
            using (new TraceScope(TraceKeys.Entities_SendEntityPackets))
            {
                // A removed id is sent only to views that registered it; views that never saw the
                // entity get nothing.
                foreach (EntityId entityId in _deletedEntityIds)
                {
                    DataPacket deletionPacket = null;

                    foreach (ClientViewport view in views)
                    {
                        if (view.EntityIdKnown(entityId))
                        {
                            // The view's own player entity was removed, so the connection is
                            // closed instead of sending a deletion, and the id stays registered on
                            // that view.
                            if (view.IsControlledPlayerId(entityId))
                            {
                                view.ErrorAndCloseConnection("Player entity " + entityId + " has been forcibly removed from the server.");
                                continue;
                            }

                            // Built lazily for the first view that needs it, so ids that no view
                            // knows cost no allocation.
                            if (deletionPacket == null)
                            {
                                Blob deletionBlob = BlobAllocator.Blob(true);
                                deletionBlob.SetLong("id", entityId.Id);
                                deletionPacket = Allocator.DataPacketAllocator.Allocate().Initialize(DataPacketKind.DeleteEntity, deletionBlob, (Blob)null, true);
                                Blob.Deallocate(ref deletionBlob);
                            }

                            view.SendPacket(deletionPacket.Clone());
                            view.UnregisterEntityId(entityId);
                        }
                    }

                    if (deletionPacket != null)
                    {
                        deletionPacket.Recycle();
                    }
                }

                // Emptied after all views are served, so each removal is announced once.
                _deletedEntityIds.Clear();
            
                foreach (KeyValuePair<EntityId, Entity> pair in _entities)
                {
                    Entity entity = pair.Value;
                    entity.Store();

                    DataPacket updatePacket = null;
                    DataPacket createPacket = null;
                    DataPacket deletePacket = null;
                    var updateBlob = (Blob)null;
                    var createBlob = (Blob)null;

                    // Read once, before any view is served, and cleared by ResetUpdated only after
                    // every view has had its update, so all views see the same change set.
                    bool hasChanges = entity.Blob.HasChanges();

                    foreach (ClientViewport view in views)
                    {
                        // Visible to this view: either the entity is flagged to show at any
                        // distance, or the view reports it within view.
                        if (entity.ShowEntityAtDistance || view.EntityWithinView(entity))
                        {
                            // A known entity gets an update packet only when its blob changed; an
                            // unchanged entity sends nothing to this view.
                            if (view.EntityIdKnown(entity.Id))
                            {
                                if (hasChanges)
                                {
                                    if (updateBlob == null)
                                    {
                                        updateBlob = BlobAllocator.Blob(true);
                                        updateBlob.SetLong("id", entity.Id.Id);
                                        updateBlob.SetTimestep("timestep", entity.Physics.LatestUpdateTimestep);
                                    }
                                    if (updatePacket == null)
                                    {
                                        // The header blob carries only the id and timestep; the
                                        // entity blob goes as the payload.
                                        updatePacket = Allocator.DataPacketAllocator.Allocate().Initialize(DataPacketKind.UpdateEntity, updateBlob, entity.Blob, false);
                                    }
                                    view.SendPacket(updatePacket.Clone());
                                }

                                continue;
                            }

                            // An unknown but visible entity gets a create packet carrying id,
                            // kind, timestep and the entity blob. The view then registers the id,
                            // so later ticks send updates instead.
                            if (createBlob == null)
                            {
                                createBlob = BlobAllocator.Blob(true);
                                createBlob.SetLong("id", entity.Id.Id);
                                createBlob.SetString("kind", entity.Kind);
                                createBlob.SetTimestep("timestep", entity.Physics.LatestUpdateTimestep);
                            }

                            if (createPacket == null)
                            {
                                entity.Blob.GetBlob("physics").GetBool("hasPhysics");
                                createPacket = Allocator.DataPacketAllocator.Allocate().Initialize(DataPacketKind.CreateEntity, createBlob, entity.Blob, true);
                            }

                            view.SendPacket(createPacket.Clone());
                            view.RegisterEntityId(entity.Id);
                            continue;
                        }

                        // Out of view: views that never knew the id need nothing. Views that did
                        // know it get a delete and unregister it, so the entity is created again
                        // if it comes back into view.
                        if (!view.EntityIdKnown(entity.Id))
                        {
                            continue;
                        }

                        // The delete packet reuses the id-and-timestep header, which is shared
                        // with any update packet built for other views.
                        if (updateBlob == null)
                        {
                            updateBlob = BlobAllocator.Blob(true);
                            updateBlob.SetLong("id", entity.Id.Id);
                            updateBlob.SetTimestep("timestep", entity.Physics.LatestUpdateTimestep);
                        }

                        if (deletePacket == null)
                        {
                            deletePacket = Allocator.DataPacketAllocator.Allocate().Initialize(DataPacketKind.DeleteEntity, updateBlob, (Blob)null, true);
                        }

                        view.SendPacket(deletePacket.Clone());
                        view.UnregisterEntityId(entity.Id);
                    }

                    // Marks the entity for persistence and clears the change flags, so the next
                    // tick reports only new changes.
                    if (hasChanges)
                    {
                        entity.HasChangesToPersist = true;
                        entity.Blob.ResetUpdated();
                    }
                    // Header blobs and packets are released at the end of each entity, whether or
                    // not any view used them.
                    if (updateBlob != null)
                    {
                        Blob.Deallocate(ref updateBlob);
                    }

                    if (createBlob != null)
                    {
                        Blob.Deallocate(ref createBlob);
                    }

                    if (createPacket != null)
                    {
                        createPacket.Recycle();
                    }

                    if (updatePacket != null)
                    {
                        updatePacket.Recycle();
                    }

                    if (deletePacket != null)
                    {
                        deletePacket.Recycle();
                    }

                }
            }
        }

        /// <summary>
        /// Rebuilds the snapshots that Update and the region searches read, so it has to run before
        /// them in each tick.
        /// </summary>
        public void BuildCaches() //Valid until next Update()
        {
            using (new TraceScope(TraceKeys.Entities_BuildCaches))
            {
                _invalidatedEntityIds.Clear();

                // Rebuilt only after an Add or Remove; otherwise the previous id-sorted snapshot
                // is reused as it stands.
                if (_iterationCacheDirty)
                {
                    _iterationCacheDirty = false;

                    _iterationCache.Clear();
                    foreach (var pair in _entities) _iterationCache.Add(new Wrapper<Entity>(pair.Value));

                    // Sorts only the first Count slots of the backing array, which may be longer
                    // than Count.
                    Array.Sort(_iterationCache.Internal, 0, _iterationCache.Count, Comparer);
                }

                // Buckets are rebuilt from scratch on every call, since entities move between
                // chunks; the pooled lists are emptied rather than discarded.
                _entitiesRegionCache.Clear();

                for (int i = 0; i < _entitiesRegionCacheStore.Count; i++)
                {
                    _entitiesRegionCacheStore[i].Clear();
                }

                int cachesInUse = 0;
                int count = _iterationCache.Count;
                Wrapper<Entity>[] internalArray = _iterationCache.Internal;
                for (int i = 0; i < count; i++)
                {
                    Entity entity = internalArray[i].Value;
                    // Entities are bucketed by the chunk key of their current position, and since
                    // the snapshot is walked in id order, each bucket stays in id order. Example:
                    // three entities spread over two chunks use pool lists 0 and 1 and leave
                    // cachesInUse at 2.
                    ChunkKey chunkRegionKey = entity.Physics.PositionChunkKey;
                    Lyst<Wrapper<Entity>> entitiesAtRegion;

                    if (!_entitiesRegionCache.TryGetValue(chunkRegionKey, out entitiesAtRegion))
                    {
                        // The pool is exhausted, so it grows by one list.
                        if (_entitiesRegionCacheStore.Count == cachesInUse)
                        {
                            _entitiesRegionCacheStore.Add(new Lyst<Wrapper<Entity>>());
                        }

                        entitiesAtRegion = _entitiesRegionCacheStore[cachesInUse++];
                        _entitiesRegionCache[chunkRegionKey] = entitiesAtRegion;
                    }

                    entitiesAtRegion.Add(new Wrapper<Entity>(entity));
                }
            }
        }

        /// <summary>
        /// Runs PreUpdate on every snapshot entity, then Update on all of them, then PostUpdate on
        /// all of them. Each phase therefore finishes for every entity before the next phase
        /// starts. Entities added since BuildCaches are not in the snapshot and wait for the next
        /// tick.
        /// </summary>
        public void Update(Timestep step, EntityUniverseFacade facade)
        {
            using (new TraceScope(TraceKeys.Entities_Update))
            {
                EntityId currentEntity = EntityId.NullEntityId;
                bool gamePaused = facade.IsGamePaused();

                // The count is fixed here, so later Adds do not reach this snapshot until
                // BuildCaches rebuilds it.
                int count = _iterationCache.Count;
                Wrapper<Entity>[] internalArray = _iterationCache.Internal;

                for (int i = 0; i < count; i++)
                {
                    try
                    {
                        Entity entity = internalArray[i].Value;
                        if (entity == null) continue;

                        currentEntity = entity.Id;
                        // The entity was removed earlier this tick, possibly by another entity's
                        // step. Its slot is cleared so that the later passes and the season loop
                        // skip it through the null test.
                        if (_invalidatedEntityIds.Contains(currentEntity))
                        {
                            internalArray[i] = default(Wrapper<Entity>); continue;
                        }
                        
                        entity.PreUpdate(step, facade, gamePaused);
                    }
                    catch (System.Exception exception)
                    {
                        // A throwing entity is logged and removed through the facade, and the loop
                        // carries on with the next entity instead of aborting the tick.
                        Logger.LogException(exception);
                        if (!currentEntity.IsNull()) facade.RemoveEntity(currentEntity);
                    }
                }
                for (int i = 0; i < count; i++)
                {
                    try
                    {
                        Entity entity = internalArray[i].Value;
                        if (entity == null) continue;

                        currentEntity = entity.Id;
                        if (_invalidatedEntityIds.Contains(currentEntity))
                        {
                            internalArray[i] = default(Wrapper<Entity>); continue;
                        }
                        
                        entity.Update(step, facade, gamePaused);
                    }
                    catch (System.Exception exception)
                    {
                        Logger.LogException(exception);
                        if (!currentEntity.IsNull()) facade.RemoveEntity(currentEntity);
                    }
                }
                for (int i = 0; i < count; i++)
                {
                    try
                    {
                        Entity entity = internalArray[i].Value;
                        if (entity == null) continue;

                        currentEntity = entity.Id;
                        if (_invalidatedEntityIds.Contains(currentEntity))
                        {
                            internalArray[i] = default(Wrapper<Entity>); continue;
                        }
                        
                        entity.PostUpdate(step, facade, gamePaused);
                    }
                    catch (System.Exception exception)
                    {
                        Logger.LogException(exception);
                        if (!currentEntity.IsNull()) facade.RemoveEntity(currentEntity);
                    }
                }

                // Item configurations are invalidated when the season changes. A _prevSeason of -1
                // means no season has been seen yet, so the first call only records the current
                // one.
                var currentSeason = facade.DayNightCycle().GetSeason();
                if (_prevSeason == -1)
                {
                    _prevSeason = currentSeason;
                }
                if (_prevSeason != currentSeason)
                {
                    _prevSeason = currentSeason;
                    for (int i = 0; i < count; ++i)
                    {
                        var entity = internalArray[i].Value;
                        if (entity == null) continue;
                        
                        // Each entity gets one invalidation at most: item logic takes precedence
                        // over dock logic, which takes precedence over a plain inventory.
                        var itemEntityLogic = entity.ItemEntityLogic;
                        var dockEntityLogic = entity.DockTileStateEntityLogic;
                        if (itemEntityLogic != null)
                        {
                            itemEntityLogic.InvalidateItemConfig();
                        }
                        else if (dockEntityLogic != null)
                        {
                            dockEntityLogic.InvalidateDockedItemConfigs();
                        }
                        else if (entity.Inventory != null)
                        {
                            entity.Inventory.InvalidateItemConfigs();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Takes the entity out of the map at once and disposes it; unknown ids are ignored. The id
        /// is then queued for client deletion and marked invalidated, so snapshot readers skip the
        /// entity until the next BuildCaches drops it.
        /// </summary>
        public void Remove(EntityId entityId, EntityUniverseFacade facade, bool isBeingSerialised = false)
        {
            Entity entity;
            if (_entities.TryGetValue(entityId, out entity))
            {
                _entities.Remove(entityId);
                // SetRemoved runs only on the server, only for persistent logic, and not when the
                // removal is part of serialising.
                if (facade.IsServer() && !isBeingSerialised && entity.Logic.IsPersistent())
                {
                    entity.SetRemoved();
                }

                try
                {
                    entity.Dispose();
                }
                catch (System.Exception meh)
                {
                    // The exception propagates after logging. The entity is then already out of
                    // the map, but the queueing and invalidation below do not run.
                    Logger.LogException("Failed to dispose of entity while removing it: ", meh);
                    Console.WriteLine(meh);
                    throw;
                }

                _deletedEntityIds.Enqueue(entityId);
                _invalidatedEntityIds.Add(entityId);
                _iterationCacheDirty = true;
            }
        }

        /// <summary>
        /// Returns the first entity in map order that has a controller and is locally controlled,
        /// or null when there is none.
        /// </summary>
        public Entity LocalAvatar()
        {
            foreach (var pair in _entities)
            {
                if (pair.Value.Controller != null && pair.Value.Logic.IsLocallyControlled)
                {
                    return pair.Value;
                }
            }

            return null;
        }

        /// <summary>
        /// Returns the backing map itself, so callers see and can alter the live store; after
        /// Dispose it is null.
        /// </summary>
        public EntityIdMap<Entity> AllEntities()
        {
            return _entities;
        }

        /// <summary>
        /// Returns the first match in map order, not the nearest, and skips entities flagged
        /// Removed or not collidable. Scans the live map, so it also sees entities added since the
        /// last BuildCaches.
        /// </summary>
        public bool FindCollidingEntity(Shape shape, out Entity result)
        {
            foreach (var pair in _entities)
            {
                if (pair.Value.Removed || !pair.Value.Logic.IsCollidable()) continue;

                if (pair.Value.Physics.Collides(shape))
                {
                    result = pair.Value;
                    return true;
                }
            }

            result = null;
            return false;
        }

        public void RenderUpdate(Timestep step, Universe universe, AvatarController avatarController, int updateSteps)
        {
            foreach (var pair in _entities)
            {
                EntityRenderContext.FetchPainter(pair.Value).RenderUpdate(step, pair.Value, avatarController, universe, updateSteps);
            }
        }

        /// <summary>
        /// Also feeds the server lag estimator with the latest update timestep of every non-player
        /// entity, then updates the estimator once after the loop.
        /// </summary>
        public void ClientUpdate(Timestep step, Universe universe, AvatarController avatarController)
        {
            foreach (var pair in _entities)
            {
                EntityRenderContext.FetchPainter(pair.Value).ClientUpdate(step, pair.Value, avatarController, universe);
                if (!(pair.Value.Logic is PlayerEntityLogic)) ClientContext.ServerLagEstimator.Provide(step, pair.Value.Physics.LatestUpdateTimestep);
            }
            ClientContext.ServerLagEstimator.Update(step);
        }

        public void ClientPostUpdate(Timestep step, Universe universe, AvatarController avatarController)
        {
            foreach (var pair in _entities)
            {
                EntityRenderContext.FetchPainter(pair.Value).ClientPostUpdate(step, pair.Value, avatarController, universe);
            }
        }

        /// <summary>
        /// Walks the offset list outward from the chunk around position. It stops once an offset's
        /// squared length exceeds a bound that starts at (14 + range)² and shrinks to (d + 14)²
        /// whenever a closer match at distance d is found.
        /// </summary>
        public Entity FindNearestEntityInRange(Vector3D position, float range, Func<Entity, bool> filter)
        {
            Vector3I positionTile = Vector3I.QhFloor(position);
            // Example: range 10 gives a bound of 576, so offsets up to length 24 are visited. A
            // match at distance 3 cuts the bound to 289, and the walk then ends at the first
            // offset longer than 17.
            double sortedDistance = Math.Pow(14d + range, 2);
            int regionIndex = 0;
            Entity found = null;
            // Only entities strictly closer than the current best count, so an entity exactly at
            // range is never returned.
            double closestSqDistance = range * range;

            while (regionIndex < SortedRegionList.Length)
            {
                Vector3I chunkOffset = SortedRegionList[regionIndex++];
                if (chunkOffset.LengthSquared() > sortedDistance)
                {
                    break;
                }

                chunkOffset.X += positionTile.X;
                chunkOffset.Y += positionTile.Y;
                chunkOffset.Z += positionTile.Z;
                Lyst<Wrapper<Entity>> entitiesInRegion;

                if (!_entitiesRegionCache.TryGetValue(new ChunkKey(chunkOffset), out entitiesInRegion)) continue;
                foreach (Wrapper<Entity> entity in entitiesInRegion)
                {
                    Entity value = entity.Value;
                    if (_invalidatedEntityIds.Contains(value.Id))
                        continue;

                    double xDistance = value.Physics.Position.X - position.X;
                    double yDistance = value.Physics.Position.Y - position.Y;
                    double zDistance = value.Physics.Position.Z - position.Z;
                    double proposedSqDistance = (xDistance * xDistance) + (yDistance * yDistance) + (zDistance * zDistance);

                    // Distance is tested before filter, so filter runs only on entities that would
                    // improve the result.
                    if (!(closestSqDistance > proposedSqDistance))
                    {
                        continue;
                    }

                    if (!filter(value))
                    {
                        continue;
                    }

                    found = value;
                    closestSqDistance = proposedSqDistance;
                    sortedDistance = Math.Pow(Math.Sqrt(proposedSqDistance) + 14d, 2);
                }
            }

            return found;
        }

        /// <summary>
        /// Clears entities, then fills it with every entity strictly within range that passes
        /// filter. It looks only in the first 27 offsets, the 3 × 3 × 3 block around position's
        /// chunk, whatever the range. Results come grouped by offset, with each group in id order.
        /// </summary>
        public void FindAllEntitiesInRange(Lyst<Entity> entities, Vector3D position, float range, Func<Entity, bool> filter)
        {
            entities.Clear();

            Vector3I positionTile = Vector3I.QhFloor(position);
            double r2 = Math.Pow(range, 2);

            for (int i = 0; i < 27; i++)
            {
                Vector3I chunkOffset = SortedRegionList[i];
                chunkOffset.X += positionTile.X;
                chunkOffset.Y += positionTile.Y;
                chunkOffset.Z += positionTile.Z;
                Lyst<Wrapper<Entity>> entitiesInRegion;

                if (!_entitiesRegionCache.TryGetValue(new ChunkKey(chunkOffset), out entitiesInRegion)) continue;
                foreach (Wrapper<Entity> entity in entitiesInRegion)
                {
                    Entity value = entity.Value;
                    if (_invalidatedEntityIds.Contains(value.Id))
                        continue;

                    if ((value.Physics.Position - position).LengthSquared() < r2 && filter(value))
                    {
                        entities.Add(value);
                    }
                }
            }
        }

        /// <summary>
        /// Works like FindAllEntitiesInRange, but the boundary is inclusive, there is no filter,
        /// and item is called for each match. It walks each bucket's backing array directly, and
        /// the range is squared in double.
        /// </summary>
        public void ForAllEntitiesInRange(Vector3D position, float range, Action<Entity> item)
        {
            Vector3I positionTile = Vector3I.QhFloor(position);
            double r2 = range * (double)range;

            for (int i = 0; i < 27; i++)
            {
                Vector3I chunkOffset = SortedRegionList[i];
                Lyst<Wrapper<Entity>> entitiesInRegion;

                if (!_entitiesRegionCache.TryGetValue(new ChunkKey(chunkOffset.X + positionTile.X, chunkOffset.Y + positionTile.Y, chunkOffset.Z + positionTile.Z), out entitiesInRegion)) continue;
                int count = entitiesInRegion.CountInternal;
                Wrapper<Entity>[] internalArray = entitiesInRegion.Internal;
                for (int j = 0; j < count; j++)
                {
                    Entity value = internalArray[j].Value;
                    if (_invalidatedEntityIds.Contains(value.Id))
                        continue;

                    Vector3D ePos = value.Physics.Position;
                    double xDistance = ePos.X - position.X;
                    double yDistance = ePos.Y - position.Y;
                    double zDistance = ePos.Z - position.Z;

                    if ((xDistance * xDistance) + (yDistance * yDistance) + (zDistance * zDistance) <= r2)
                    {
                        item(value);
                    }
                }
            }
        }

        /// <summary>
        /// Returns the first entity in map order whose tile state logic sits at location, or null
        /// when only lingering ones match. Every matching logic is kept alive, even a lingering
        /// one, which is then skipped so the scan continues.
        /// </summary>
        public Entity FetchTileStateEntity(Vector3I location, Universe universe)
        {
            foreach (var pair in _entities)
            {
                TileStateEntityLogic tileStateEntityLogic = pair.Value.TileStateEntityLogic;
                if (tileStateEntityLogic != null && tileStateEntityLogic.Location == location)
                {
                    tileStateEntityLogic.KeepAlive();
                    if (tileStateEntityLogic.IsLingering())
                    {
                        continue;
                    }
                    return pair.Value;
                }
            }

            return null;
        }

        /// <summary>
        /// Exact ordinal match on the username; returns the first match in map order, or null when
        /// none matches.
        /// </summary>
        public Entity FindPlayerByName(string name)
        {
            foreach (var pair in _entities)
            {
                PlayerEntityLogic player = pair.Value.PlayerEntityLogic;

                if (player != null && player.GetUsername() == name)
                {
                    return pair.Value;
                }
            }

            return null;
        }

        /// <summary>
        /// Appends to players without clearing the list first.
        /// </summary>
        public void GetPlayers(Lyst<Entity> players)
        {
            foreach (var pair in _entities)
            {
                PlayerEntityLogic player = pair.Value.PlayerEntityLogic;

                if (player != null)
                {
                    players.Add(pair.Value);
                }
            }
        }

        /// <summary>
        /// Counts entities with player logic by scanning the whole live map.
        /// </summary>
        public int GetPlayerCount()
        {
            var count = 0;
            foreach (var pair in _entities)
            {
                PlayerEntityLogic player = pair.Value.PlayerEntityLogic;

                if (player != null)
                {
                    count++;
                }
            }

            return count;
        }

        /// <summary>
        /// Uses the same shrinking outward walk as FindNearestEntityInRange, but distance is
        /// measured from the ray origin to the hit point on the collision shape. Skips invalidated
        /// entities, self, and any entity that is not interactable. A cheap box test against the
        /// ray's bounding shape comes before the exact ray intersection.
        /// </summary>
        public bool FindInteractableCollidingEntity(RayD ray, double rayLimit, Entity self, out Entity entity, out Vector3D hitPoint)
        {
            Shape box = ray.BoundingShape(rayLimit);
            Vector3I positionTile = Vector3I.QhFloor(ray.Position);
            double sortedDistance = Math.Pow(14d + rayLimit, 2);
            int regionIndex = 0;
            Entity found = null;
            Vector3D point = Vector3D.Zero;
            double closestSqDistance = rayLimit * rayLimit;

            while (regionIndex < SortedRegionList.Length)
            {
                Vector3I chunkOffset = SortedRegionList[regionIndex++];
                if ((double)chunkOffset.X * chunkOffset.X + (double)chunkOffset.Y * chunkOffset.Y + (double)chunkOffset.Z * chunkOffset.Z > sortedDistance)
                {
                    break;
                }

                chunkOffset.X += positionTile.X;
                chunkOffset.Y += positionTile.Y;
                chunkOffset.Z += positionTile.Z;
                Lyst<Wrapper<Entity>> entitiesInRegion;
                
                if (!_entitiesRegionCache.TryGetValue(new ChunkKey(chunkOffset), out entitiesInRegion)) continue;
                foreach (Wrapper<Entity> wrapper in entitiesInRegion)
                {
                    Entity value = wrapper.Value;
                    if (_invalidatedEntityIds.Contains(value.Id) || value == self || !value.Logic.Interactable())
                        continue;

                    if (!value.Physics.BoundingShape.Translate(value.Physics.Position).BoxCollision(box)) continue;
                    Vector3D hit;

                    if (!value.Physics.CollisionShape.Translate(value.Physics.Position).RayIntersection(ray, out hit)) continue;
                    double proposedSqDistance = (hit - ray.Position).LengthSquared();
                    // Only strictly closer hits replace the current best, so a tie keeps the
                    // entity found first.
                    if (proposedSqDistance >= closestSqDistance) continue;

                    found = value;
                    point = hit;
                    closestSqDistance = proposedSqDistance;
                    sortedDistance = Math.Pow(Math.Sqrt(proposedSqDistance) + 14d, 2);
                }
            }

            entity = found;
            if (entity != null)
            {
                hitPoint = point;
                return true;
            }

            // On a miss both outputs are cleared: entity is null and hitPoint is zero.
            hitPoint = Vector3D.Zero;
            return false;
        }

        /// <summary>
        /// Disposes and clears each entity's painter; the entities themselves stay in the store.
        /// </summary>
        public void UnloadEntityPainters()
        {
            foreach (var pair in _entities)
            {
                if (pair.Value.EntityPainter != null)
                {
                    pair.Value.EntityPainter.Dispose();
                    pair.Value.EntityPainter = null;
                }
            }
        }

        /// <summary>
        /// Season seen by the last Update, or -1 before the first call.
        /// </summary>
        private int _prevSeason = -1;

        /// <summary>
        /// Disposes every entity and drops the map, so it must be the last call on the instance;
        /// any later method that reads the map will hit a null reference.
        /// </summary>
        public void Dispose()
        {
            foreach (var pair in _entities)
            {
                pair.Value.Dispose();
            }
            _entities = null;
        }
        
    }
}
