/*
 * Keeps an in-memory index of every persisted entity, holding its kind, chunk, tile position and
 * world position. With it, entities can be restored from the chunk entity database only when their
 * chunk becomes active, and live entities can be saved or unloaded over time. Construction reads
 * every stored record into a per-id map and a per-chunk map, and deletes records that fail to
 * parse or that duplicate a tile-bound entity. BindEntities must supply the live entity collection
 * before loading or Update run. ActivateChunk(s) restore a chunk's stored entities, while Update
 * periodically rotates the active-chunk sets, queues entities for saving or unloading and drains
 * those queues under a loop limiter.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Plukit.Base;
using Dornenor.Collections;
using Dornenor.Core;
using Dornenor.Logic;
using Dornenor.Tiles;
using Dornenor.Trace;

namespace Dornenor.EntityStorage {
	public class ChunkEntitiesManager {
		/// <summary>
		/// Per-entity metadata kept in memory and also persisted under the "cem" sub-blob of the
		/// entity's own record, so chunk placement is known without deserialising the whole entity.
		/// </summary>
		public class EntityDetails {
			public EntityId Id;
			public string Kind;
			public bool BoundToTileLocation;
			public ChunkKey ChunkKey;
			public Vector3I TilePosition;
			public Vector3D Position;

			/// <summary>
			/// Refreshes chunk key, position and tile position from the live entity, leaving Kind
			/// and BoundToTileLocation as they were. The tile position is taken from the first of
			/// tile-state, bug or merchant logic that is present, else from QhFloor of the world
			/// position.
			/// </summary>
			public void Update(Entity entity) {
				ChunkKey = entity.Physics.PositionChunkKey;
				Position = entity.Physics.Position;
				if(entity.TileStateEntityLogic != null) {
					TilePosition = entity.TileStateEntityLogic.Location;
				} else if(entity.BugEntityLogic != null) {
					TilePosition = entity.BugEntityLogic.TileLocation;
				} else if(entity.MerchantEntityLogic != null) {
					TilePosition = entity.MerchantEntityLogic.TileGridPosition();
				} else {
					TilePosition = Vector3I.QhFloor(Position);
				}
			}

			/// <summary>
			/// Writes exactly the fields that the "cem" branch of LoadEntitiesMetadata reads back.
			/// Id is not stored because it is the database key, and ChunkKey round-trips through
			/// its UniqueHash long.
			/// </summary>
			public void Store(Blob blob) {
				blob.SetString("kind", Kind);
				blob.SetBool("boundToTileLocation", BoundToTileLocation);
				blob.SetLong("chunkKey", ChunkKey.UniqueHash);
				blob.FetchBlob("tilePosition").SetVector3I(TilePosition);
				blob.FetchBlob("position").SetVector3D(Position);
			}

		}

		/// <summary>
		/// Authoritative set of persisted entities keyed by id, whether or not they are currently
		/// live.
		/// </summary>
		private readonly EntityIdMap<EntityDetails> _storedEntities = new EntityIdMap<EntityDetails>();
		/// <summary>
		/// Same details grouped by chunk. An inner map is released and its key removed once it
		/// empties, so a present chunk key always has at least one entity.
		/// </summary>
		private readonly ChunkKeyMap<EntityIdMap<EntityDetails>> _storedEntitiesByChunkMap = new ChunkKeyMap<EntityIdMap<EntityDetails>>();

		private Logic.Entities _entities;
		/// <summary>
		/// Chunks activated since the last scheduling pass in Update, which swaps this set in as
		/// _activeChunks. A chunk must therefore be re-activated within each interval to stay
		/// active.
		/// </summary>
		private ChunkKeySet _newlyActiveChunks = new ChunkKeySet();
		private ChunkKeySet _activeChunks = new ChunkKeySet();
		private ChunkEntityDatabase _entitiesDatabase;

		/// <summary>
		/// Step of the last scheduling pass, compared against
		/// Constants.ChunkEntitiesPersistenceInterval.
		/// </summary>
		private Timestep _previousPersistenceUpdate;
		/// <summary>
		/// Work queues filled by the scheduling pass and drained a bounded amount per Update call.
		/// </summary>
		private readonly UniqueQueue<EntityId> _entitiesToSave = new UniqueQueue<EntityId>();
		private readonly UniqueQueue<EntityId> _entitiesToUnload = new UniqueQueue<EntityId>();

		/// <summary>
		/// Largest id seen in the database or among registered entities.
		/// </summary>
		private EntityId _highestKnownEntityId = new EntityId(0);

		/// <summary>
		/// Caps the combined work of the unload and save loops in one Update call.
		/// </summary>
		private readonly LoopLimiter _processingLoopLimiter = new LoopLimiter(200, 5000);

		/// <summary>
		/// Counts deserialisation failures so only the first 100 log a full exception.
		/// </summary>
		private int _exceptionLimiter;

		/// <summary>
		/// The flush after indexing writes out any record deletions made while loading metadata.
		/// </summary>
		public ChunkEntitiesManager() {
			_entitiesDatabase = new ChunkEntityDatabase();

			LoadEntitiesMetadata();

			_entitiesDatabase.FlushEntityData();
		}

		/// <summary>
		/// Builds both indexes from every database key. A record with a "cem" blob uses its stored
		/// metadata, and an older record is parsed from its Kind and Logic data. Any exception
		/// deletes the record from the database.
		/// </summary>
		private void LoadEntitiesMetadata() {
			// Tile position to the entity holding it, used only for tile-bound entities to detect
			// duplicates.
			var boundTileLocationCount = new Dictionary<Vector3I, EntityId>();

			foreach(var entityId in _entitiesDatabase.GetKeys()) {
				// Done before parsing, so ids of records that later fail are still counted.
				if(entityId.Id > _highestKnownEntityId.Id) {
					_highestKnownEntityId = entityId;
				}

				try {
					Blob data;
					if(!_entitiesDatabase.TryGetEntityData(entityId, out data)) {
						throw new Exception("Entity data not available, see earlier error message");
					}

					try {
						if(entityId == EntityId.NullEntityId) {
							throw new Exception("Attempt to deserialize an entity with id NullEntityId");
						}

						EntityDetails storedEneity;

						// "cem" is written by SaveEntity through EntityDetails.Store.
						if(data.Contains("cem")) {
							var blob = data.GetBlob("cem");

							storedEneity = new EntityDetails();
							_storedEntities.Add(entityId, storedEneity);

							storedEneity.Id = entityId;
							storedEneity.Kind = blob.GetString("kind");
							storedEneity.BoundToTileLocation = blob.GetBool("boundToTileLocation");
							storedEneity.ChunkKey = new ChunkKey(blob.GetLong("chunkKey"));
							storedEneity.TilePosition = blob.GetBlob("tilePosition").GetVector3I();
							storedEneity.Position = blob.GetBlob("position").GetVector3D();
						} else {
							// Without "cem", metadata is rebuilt from the entity's persisted logic
							// data; an empty kind is rejected and deletes the record.
							var kind = data.GetString("Kind", "");

							if(kind.IsNullOrEmpty()) {
								throw new Exception($"Attempted to load entity with empty kind: {data}");
							}

							storedEneity = new EntityDetails();
							_storedEntities.Add(entityId, storedEneity);

							storedEneity.Id = entityId;
							storedEneity.Kind = kind;
							storedEneity.BoundToTileLocation = GameContext.EntityFactory.IsBoundToTileLocation(kind);

							// Position is searched in Logic.position, then constructData.position,
							// then constructData.location converted from integers. If none is
							// found, the bare exception deletes the record.
							if(data.FetchBlob("Logic").Contains("position")) {
								storedEneity.Position = data.GetBlob("Logic").GetBlob("position").GetVector3D();
							} else if(data.FetchBlob("Logic").FetchBlob("constructData").Contains("position")) {
								storedEneity.Position = data.GetBlob("Logic").GetBlob("constructData").GetBlob("position").GetVector3D();
							} else if(data.FetchBlob("Logic").FetchBlob("constructData").Contains("location")) {
								storedEneity.Position = data.GetBlob("Logic").GetBlob("constructData").GetBlob("location").GetVector3I().ToVector3D();
							} else {
								throw new Exception();
							}

							// Tile position prefers constructData.location, then
							// config.tileLocation, else the floored world position.
							if(data.FetchBlob("Logic").FetchBlob("constructData").Contains("location")) {
								storedEneity.TilePosition = data.GetBlob("Logic").GetBlob("constructData").GetBlob("location").GetVector3I();
							} else if(data.FetchBlob("Logic").FetchBlob("config").Contains("tileLocation")) {
								storedEneity.TilePosition = data.GetBlob("Logic").GetBlob("config").GetBlob("tileLocation").GetVector3I();
							} else {
								storedEneity.TilePosition = Vector3I.QhFloor(storedEneity.Position);
							}

							// Legacy records derive the chunk from the world position.
							storedEneity.ChunkKey = new ChunkKey(storedEneity.Position);
						}

						// Only one tile-bound entity may occupy a tile, and the lower id wins
						// while the other is deleted. Example: ids 7 then 3 at one tile; reading 3
						// finds 7, 7 < 3 is false, so 7 is removed and the tile maps to 3.
						if(storedEneity.BoundToTileLocation) {
							EntityId otherEntityId;
							if(boundTileLocationCount.TryGetValue(storedEneity.TilePosition, out otherEntityId)) {
								Logger.WriteLine("BoundTileLocation entity collision at: " + storedEneity.TilePosition + " between " + storedEneity.Id + ":" + storedEneity.Kind + " and " + otherEntityId + ":" + _storedEntities[otherEntityId].Kind + " keeping copy with lowest entityid");
								if(otherEntityId.Id < storedEneity.Id.Id) {
									_entitiesDatabase.RemoveEntityData(storedEneity.Id);
									_storedEntities.Remove(storedEneity.Id);
								} else {
									_entitiesDatabase.RemoveEntityData(otherEntityId);
									_storedEntities.Remove(otherEntityId);

									boundTileLocationCount[storedEneity.TilePosition] = storedEneity.Id;
								}
							} else {
								boundTileLocationCount[storedEneity.TilePosition] = storedEneity.Id;
							}
						}
					} finally {
						// The blob is returned to its allocator whether parsing succeeded or
						// threw.
						Blob.Deallocate(ref data);
					}
				} catch(EndOfStreamException ex) {
					if(Plukit.Base.Debug.IsDebuggerAttached) {
						Logger.LogException("Error while reading stored entity: " + entityId, ex);
					}

					_entitiesDatabase.RemoveEntityData(entityId);
				} catch(Exception ex) {
					Logger.LogException("Error while reading stored entity: " + entityId, ex);
					_entitiesDatabase.RemoveEntityData(entityId);
				}
			}

			// The per-chunk index is built only after duplicates are resolved, so removed entities
			// never enter it.
			foreach(var entityDetails in _storedEntities) {
				EntityIdMap<EntityDetails> map;
				if(!_storedEntitiesByChunkMap.TryGetValue(entityDetails.Value.ChunkKey, out map)) {
					map = Allocator.EntityDetailsMap.Allocate();
					_storedEntitiesByChunkMap.Add(entityDetails.Value.ChunkKey, map);
				}
				map.Add(entityDetails.Value.Id, entityDetails.Value);
			}
		}

		/// <summary>
		/// One-time binding: a second call or a null argument throws.
		/// </summary>
		public void BindEntities(Logic.Entities entities) {
			if(_entities != null) {
				throw new Exception();
			}

			if(entities == null) {
				throw new ArgumentNullException("entities");
			}

			_entities = entities;
		}

		/// <summary>
		/// Marks the chunk active and restores its stored entities. The first early return covers a
		/// chunk already activated this interval. The second covers a chunk still active from the
		/// previous interval, whose entities were loaded then and are only re-marked.
		/// </summary>
		public void ActivateChunk(ChunkKey chunkKey, EntityUniverseFacade universeFacade) {
			if(!_newlyActiveChunks.Add(chunkKey)) {
				return;
			}

			if(!_activeChunks.Add(chunkKey)) {
				return;
			}

			if(_storedEntitiesByChunkMap.TryGetValue(chunkKey, out var chunkEntities)) {
				// Loading iterates a copy of the chunk's entries rather than the chunk map itself.
				_entityDetailsSpare.AddAll(chunkEntities);
				while(_entityDetailsSpare.Count > 0) {
					LoadEntity(_entityDetailsSpare.Pop().Key, universeFacade, out _);
				}
				// Ids whose restore threw are deleted from both maps and the database only after
				// the loop.
				RemoveFailedRestores();
			}
		}

		/// <summary>
		/// Batch form of ActivateChunk: the first pass keeps only chunks new to both sets, and the
		/// second restores their stored entities.
		/// </summary>
		public void ActivateChunks(ChunkKeySet chunkKeys, EntityUniverseFacade universeFacade) {
			_chunkKeysSpare.Clear();
			_newlyActiveChunks.EnsureCapacity(_newlyActiveChunks.Count + chunkKeys.Count);
			_activeChunks.EnsureCapacity(_activeChunks.Count + chunkKeys.Count);
			_chunkKeysSpare.EnsureCapacity(chunkKeys.Count);

			foreach(var chunkKey in chunkKeys) {
				// Mark chunks as newly active.
				if(!_newlyActiveChunks.Add(chunkKey)) {
					continue;
				}

				// Skip chunks that are already active.
				if(!_activeChunks.Add(chunkKey)) {
					continue;
				}

				// Add to spare list for eny map lookups.
				_chunkKeysSpare.Add(chunkKey);
			}

			foreach(var chunkKey in _chunkKeysSpare) {
				if(_storedEntitiesByChunkMap.TryGetValue(chunkKey, out var chunkEntities)) {
                    _entityDetailsSpare.AddAll(chunkEntities);

					while(_entityDetailsSpare.Count > 0) {
						LoadEntity(_entityDetailsSpare.Pop().Key, universeFacade, out var _);
					}
					RemoveFailedRestores();
				}
			}

			_chunkKeysSpare.Clear();
		}

		/// <summary>
		/// Loads one entity regardless of chunk, then activates the chunk it ended up in, which
		/// also restores the other entities stored there. The null id returns false without a
		/// lookup.
		/// </summary>
		public bool TryForceLoadEntity(EntityId entityId, EntityUniverseFacade universeFacade, out Entity entity) {
			entity = null;

			if(entityId == EntityId.NullEntityId) {
				return false;
			}

			if(LoadEntity(entityId, universeFacade, out entity)) {
				RemoveFailedRestores();
				ActivateChunk(entity.Physics.PositionChunkKey, universeFacade);
				return true;
			} else {
				RemoveFailedRestores();
				return false;
			}
		}

		/// <summary>
		/// Returns an already live entity directly. Otherwise it reads the record, constructs and
		/// restores an Entity and reports it to the facade. A missing record returns false, and any
		/// exception logs and queues the id in _failedRestores; callers must follow with
		/// RemoveFailedRestores.
		/// </summary>
		private bool LoadEntity(EntityId entityId, EntityUniverseFacade universeFacade, out Entity entity) {
			if(_entities.TryGet(entityId, out entity)) {
				return true;
			}

			using(new TraceScope(TraceKeys.ChunkEntitiesManager_LoadEntity)) {
				try {
					if(_entitiesDatabase.TryGetEntityData(entityId, out var data)) {
						try {
							var kind = data.GetString("Kind", "");

							if(kind.IsNullOrEmpty()) {
								throw new Exception($"Attempted to load entity with empty kind: {data}");
							}

							if(!_storedEntities.ContainsKey(entityId)) {
								//Should never be reached
								throw new Exception();
							}

							//Creating entity id and registering it so that blocks and entities can reference it
							//The entity will be added to the simulation once the chunk is activated
							entity = new Entity(entityId, false, kind, true);

							// A partially restored entity is disposed before the outer catch
							// records the failure.
							try {
								entity.RestoreFromPersistedData(data, universeFacade);
							} catch {
								entity.Dispose();
								throw;
							}
							universeFacade.RestoredPersistedEntity(entity);
							return true;
						} finally {
							Blob.Deallocate(ref data);
						}
					}
				} catch(Exception ex) {
					// The 101st and later failures log only the message line.
					if(_exceptionLimiter++ < 100) {
						Logger.LogException("Error while deserialising entity: " + entityId, ex);
					} else {
						Logger.WriteLine($"Error while deserialising entity: {entityId} {ex.Message}");
					}

					//Remove bad entity so that it doesn't try to deserialise again, removal will be done later like with the other entities
					_failedRestores.Add(entityId);
				}
			}

			return false;
		}

		/// <summary>
		/// Returns the live set, not a copy; at the next scheduling pass this instance is cleared
		/// and reused as the newly-active set.
		/// </summary>
		public ChunkKeySet GetAllActiveChunks() {
			return _activeChunks;
		}

		public bool IsInActiveChunk(ChunkKey key) {
			return _activeChunks.Contains(key);
		}

		/// <summary>
		/// Rejects the null id and ids already stored, and raises the highest known id. Only
		/// persistent entities are indexed in both maps.
		/// </summary>
		public void RegisterNewEntity(Entity entity) {
			if(entity.Id == EntityId.NullEntityId) {
				throw new Exception("Entity with id NullEntityId is not valid.");
			}

			if(_storedEntities.ContainsKey(entity.Id)) {
				throw new Exception($"Entity with id {entity.Id} is already registered.");
			}

			if(entity.Id.Id > _highestKnownEntityId.Id) {
				_highestKnownEntityId = entity.Id;
			}

			if(entity.Logic.IsPersistent()) {
				var details = new EntityDetails();
				_storedEntities.Add(entity.Id, details);
				details.Id = entity.Id;
				details.Kind = entity.Kind;
				details.BoundToTileLocation = GameContext.EntityFactory.IsBoundToTileLocation(entity.Kind);
				details.Update(entity);

				EntityIdMap<EntityDetails> map;
				if(!_storedEntitiesByChunkMap.TryGetValue(details.ChunkKey, out map)) {
					map = Allocator.EntityDetailsMap.Allocate();
					_storedEntitiesByChunkMap.Add(details.ChunkKey, map);
				}
				map.Add(details.Id, details);
			}
		}

		public void FlushDatabase() {
			_entitiesDatabase.FlushEntityData();
		}

		/// <summary>
		/// Saves persistent live entities only if bound and the database is open, then disposes the
		/// database; a repeated call does nothing more.
		/// </summary>
		public void Dispose() {
			if(_entities != null && _entitiesDatabase != null) {
				WriteOutAll();
			}

			if(_entitiesDatabase != null) {
				_entitiesDatabase.Dispose();
				_entitiesDatabase = null;
			}
		}

		/// <summary>
		/// SaveEntity writes only entities with changes or a moved position; the rest just get
		/// their details refreshed.
		/// </summary>
		private void WriteOutAll() {
			foreach(var entity in _entities.AllEntities()) {
				if(entity.Value.Logic.IsPersistent()) {
					SaveEntity(entity.Value);
				}
			}
		}

		/// <summary>
		/// A missing live entity returns quietly, or throws under a debugger. Stored metadata and
		/// the record are deleted before the live entity is removed.
		/// </summary>
		public void RemoveEntity(EntityId entityId, Universe universe) {
			if(!_entities.TryGet(entityId, out var entity)) {
				if(Debugger.IsAttached) {
					throw new Exception("Trying to remove entity that has already been removed.");
				}
				return;
			}

			if(_storedEntities.ContainsKey(entityId)) {
				InnerRemoveEntity(entityId);
			}

			_entities.Remove(entityId, universe, true);
		}


		private void RemoveFailedRestores() {
			while(_failedRestores.Count > 0) {
				InnerRemoveEntity(_failedRestores.Pop());
			}
		}

		/// <summary>
		/// Removes the id from its chunk map, releasing the map if it empties, then from the id
		/// map. The database record is deleted even when no details were stored.
		/// </summary>
		private void InnerRemoveEntity(EntityId entityId) {
			if(_storedEntities.TryGetValue(entityId, out var details)) {
				EntityIdMap<EntityDetails> idmap;
				if(!_storedEntitiesByChunkMap.TryGetValue(details.ChunkKey, out idmap)) {
					if(Debugger.IsAttached) {
						throw new Exception();
					}
				}

				idmap.Remove(entityId);
				if(idmap.Count == 0) {
					_storedEntitiesByChunkMap.Remove(details.ChunkKey);
					Allocator.EntityDetailsMap.Release(ref idmap);
				}

				_storedEntities.Remove(entityId);
			} else if(Debugger.IsAttached) {
				throw new Exception("Trying to remove entity that has no details stored.");
			}

			_entitiesDatabase.RemoveEntityData(entityId);
		}

		/// <summary>
		/// Refreshes details and, when the chunk changed, moves them between chunk maps. Example:
		/// moving from chunk A to B removes the id from A's map (released if now empty) and adds it
		/// to B's, creating that map if needed.
		/// </summary>
		private void UpdateEntity(EntityDetails details, Entity entity) {
			var oldChunkKey = details.ChunkKey;

			//We should know the entity kind already and therefore dont update it
			//as it might break things since the entity data might not have been restored yet.
			details.Update(entity);

			if(details.ChunkKey != oldChunkKey) {
				EntityIdMap<EntityDetails> oldmap;
				if(_storedEntitiesByChunkMap.TryGetValue(oldChunkKey, out oldmap)) {
					oldmap.Remove(entity.Id);
					if(oldmap.Count == 0) {
						_storedEntitiesByChunkMap.Remove(oldChunkKey);
						Allocator.EntityDetailsMap.Release(ref oldmap);
					}
				} else {
					if(Debugger.IsAttached) {
						throw new Exception();
					}
				}

				EntityIdMap<EntityDetails> newmap;
				if(!_storedEntitiesByChunkMap.TryGetValue(details.ChunkKey, out newmap)) {
					newmap = Allocator.EntityDetailsMap.Allocate();
					_storedEntitiesByChunkMap.Add(details.ChunkKey, newmap);
				}
				newmap.Add(entity.Id, details);
			}
		}

		/// <summary>
		/// Runs a scheduling pass when due, then drains the unload queue and, with any remaining
		/// budget, the save queue.
		/// </summary>
		public void Update(Timestep step, EntityUniverseFacade facade) {

			// A new pass starts only when both queues are empty and at least the persistence
			// interval has passed, so a backlog postpones it.
			if(_entitiesToSave.Count == 0 && _entitiesToUnload.Count == 0 && !(step - _previousPersistenceUpdate < Constants.ChunkEntitiesPersistenceInterval)) {
				// If we processed all the in-flight tasks and the time is right,
				// schedule all active entities for saving and check if any of them need to be unloaded.
				_previousPersistenceUpdate = step;

				// Make the new active chunk list into the active one.
				_activeChunks.Clear();
				// The just-cleared old active set becomes the empty newly-active set.
				var swap = _activeChunks;
				_activeChunks = _newlyActiveChunks;
				_newlyActiveChunks = swap;

				foreach(var entityPair in _entities.AllEntities()) {
					var entityId = entityPair.Key;
					var entity = entityPair.Value;

					// Persistent entities are refreshed and queued for save if their chunk is
					// active, else for unload. Non-persistent ones are never saved and are queued
					// for unload only outside active chunks and when not exempt.
					if(entity.Logic.IsPersistent()) {
						// The indexer assumes every persistent live entity was registered or
						// restored.
						var details = _storedEntities[entityId];
						UpdateEntity(details, entity);

						if(!_activeChunks.Contains(details.ChunkKey)) {
							_entitiesToUnload.Enqueue(entityId);
						} else {
							_entitiesToSave.Enqueue(entityId);
						}
					} else {
						if(!_activeChunks.Contains(entity.Physics.PositionChunkKey)) {
							if(!SkipRemoval(entity)) {
								_entitiesToUnload.Enqueue(entityId);
							}
						}
					}
				}
			}

			_processingLoopLimiter.Prepare();

			while(_processingLoopLimiter.Check()) {
				if(_entitiesToUnload.Count <= 0) {
					break;
				}

				var entityId = _entitiesToUnload.Dequeue();

				// Unloading saves the entity itself, so any pending save for it is dropped.
				_entitiesToSave.Remove(entityId);

				if(!_entities.TryGet(entityId, out var entity)) {
					continue; // Entity with this id no longer exists.
				}

				if(entity.Logic.IsPersistent()) {
					// Saved before any removal; the chunk is checked again because the entity may
					// have moved since it was queued.
					SaveEntity(entity);
				}

				if(_activeChunks.Contains(entity.Physics.PositionChunkKey)) {
					continue; // Entity has moved to a chunk that is still active.
				}

				if(SkipRemoval(entity)) {
					continue;
				}
				
				// Only the live entity is removed; its details and record remain so it is restored
				// when its chunk activates again.
				_entities.Remove(entityId, facade, true);
			}

			while(_processingLoopLimiter.Check()) {
				if(_entitiesToSave.Count <= 0) {
					break;
				}

				var entityId = _entitiesToSave.Dequeue();

				if(!_entities.TryGet(entityId, out var entity)) {
					continue; // Entity with this id no longer exists.
				}

				SaveEntity(entity);
			}
		}

		/// <summary>
		/// Players, villagers, farm animals whose specification sets NpcPet, and star bits are
		/// never unloaded for leaving active chunks.
		/// </summary>
		private static bool SkipRemoval(Entity entity) {
			return entity.PlayerEntityLogic != null
				|| entity.VillagerEntityLogic != null
				|| (entity.FarmAnimalEntityLogic != null && entity.FarmAnimalEntityLogic.Specification.NpcPet)
				|| entity.StarBitsEntityLogic != null;
		}

		/// <summary>
		/// A removed entity is skipped and a disposed one throws. A full record is written only
		/// when the entity reports changes or its position differs from the stored one; otherwise
		/// only the in-memory details are refreshed.
		/// </summary>
		private void SaveEntity(Entity entity) {
			if(entity.Id == EntityId.NullEntityId) {
				throw new ArgumentException("Tried to save entity with null id", nameof(entity));
			}

			if(entity.Removed) {
				return;
			}

			if(entity.IsDisposed) {
				throw new ObjectDisposedException(nameof(entity));
			}

			EntityDetails details;
			if(!_storedEntities.TryGetValue(entity.Id, out details)) {
				//Should never be reached
				Logger.LogException(new Exception("Entity Id key was not in stored entities? EntityId: " + entity.Id + ", EntityType: " + entity.GetType()));
				return;
			}

			if(entity.HasChangesToPersist || entity.Physics.Position != details.Position) {
				var blob = BlobAllocator.Blob(true);
				entity.StorePersistentData(blob);
				// Details are refreshed before Store so "cem" holds the current chunk and
				// position.
				UpdateEntity(details, entity);
				details.Store(blob.FetchBlob("cem"));
				_entitiesDatabase.SetEntityData(entity.Id, blob);
				Blob.Deallocate(ref blob);
			} else {
				UpdateEntity(details, entity);
			}
		}

		public void SaveAndFlushAllData() {
			WriteOutAll();
			FlushDatabase();
		}

		public EntityId HighestKnownEntityId() {
			return _highestKnownEntityId;
		}

		/// <summary>
		/// Reused collections: chunk keys pending restore, a snapshot of a chunk's entries, and ids
		/// whose restore threw awaiting deletion.
		/// </summary>
		private readonly ChunkKeySet _chunkKeysSpare = new ChunkKeySet();
		private readonly Lyst<KeyValuePair<EntityId,EntityDetails>> _entityDetailsSpare = new Lyst<KeyValuePair<EntityId, EntityDetails>>();
		private readonly Lyst<EntityId> _failedRestores = new Lyst<EntityId>();
	}
}
