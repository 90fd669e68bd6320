/*
 * Reads and writes tiles by turning positions into the chunks that hold them, fetching those
 * chunks through a WorldManager and copying data out or writing a new chunk revision. Chunk keys
 * step 8 tiles per axis. Single-chunk reads release each chunk right after use, while batched
 * reads fill a ChunkFetch scratch and clear it afterwards. PlaceTile records each real change for
 * two consumers: SendChunkPackets broadcasts tile changes and dropped regions to every client
 * viewport, and Update hands the recently changed chunk lists and dropped regions to the server's
 * chunk activity database. Both methods clear what they have handed on.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Plukit.Base;
using Plukit.Components.Collection;
using Plukit.Pathfinding.HiPA;
using Dornenor.Client;
using Dornenor.Collections;
using Dornenor.Core;
using Dornenor.Draw;
using Dornenor.Items;
using Dornenor.Network;
using Dornenor.Tiles;
using Dornenor.Trace;

namespace Dornenor.Logic {
	public sealed class World {
		private readonly WorldManager _worldManager;

		/// <summary>
		/// Tile changes waiting for SendChunkPackets; a run of writes to one position keeps only
		/// its last tile.
		/// </summary>
		private readonly Lyst<TileChange> _tileChanges = new Lyst<TileChange>();
		private readonly Lyst<DroppedChunkRegion> _droppedChunkChanges = new Lyst<DroppedChunkRegion>();
		/// <summary>
		/// Chunks changed since the last Update. Only back-to-back repeats are collapsed, so a
		/// chunk can appear more than once.
		/// </summary>
		private readonly Lyst<ChunkKey> _recentlyChangedChunks = new Lyst<ChunkKey>();
		/// <summary>
		/// Subset of changed chunks where the tile configuration judged the change significant
		/// against the previous tile.
		/// </summary>
		private readonly Lyst<ChunkKey> _recentlyChangedSignificantChunks = new Lyst<ChunkKey>();
		/// <summary>
		/// Dropped regions for the activity database, kept apart from _droppedChunkChanges because
		/// each list is cleared by a different method.
		/// </summary>
		private readonly Lyst<DroppedChunkRegion> _recentlyDroppedChunkRegions = new Lyst<DroppedChunkRegion>();

		public World(WorldManager worldManager) {
			_worldManager = worldManager;
		}

		/// <summary>
		/// Turns the access flags into the manager's two wait booleans: wait synchronously, and
		/// wait without throwing.
		/// </summary>
		public bool FetchChunk(ChunkKey key, TileAccessFlags accessFlags, ChunkFetchKind kind, EntityId entityId, out Chunk chunk) {
			return _worldManager.FetchChunk(key, TileAccessFlagsHelper.HasFlag(accessFlags, TileAccessFlags.SynchronousWait), TileAccessFlagsHelper.HasFlag(accessFlags, TileAccessFlags.SynchronousWaitDontThrow), kind, entityId, out chunk);
		}

		/// <summary>
		/// Fetches the 3x3x3 block of chunks centred on key. Keys are laid out with Y outermost,
		/// then Z, then X, each step 8 tiles, so index = (i+1)*9 + (j+1)*3 + (k+1) and the centre
		/// chunk sits at 13. The key list is rebuilt only when the scratch is not already cached
		/// for this key. The fetch never waits synchronously.
		/// </summary>
		public bool Neighbourhood27(ChunkKey key, ChunkFetch result, ChunkFetchKind kind, EntityId entityId) {
			int offset = 0;
			if(!result.CheckCached(key, 27)) {
				result.PrepareScratch(27);
				for(int i = -1; i <= 1; i++) {
					for(int j = -1; j <= 1; j++) {
						for(int k = -1; k <= 1; k++) {
							result.Keys[offset] = new ChunkKey(key.X + (k << 3), key.Y + (i << 3), key.Z + (j << 3));
							result.Actives[offset] = true;
							offset++;
						}
					}
				}
				result.Count = 27;
				result.SetCached(key);
			}

			return _worldManager.FetchChunksFully(result, false, false, kind, entityId);
		}

		/// <summary>
		/// Same as Neighbourhood27 but over offsets -1 to 4 on each axis (6*6*6 = 216 chunks). The
		/// block is not centred: for X it runs from key.X - 8 to key.X + 32, one chunk behind and
		/// four ahead.
		/// </summary>
		public bool Neighbourhood216TS(ChunkKey key, ChunkFetch result, ChunkFetchKind kind, EntityId entityId) {
			int offset = 0;
			if(!result.CheckCached(key, 216)) {
				result.PrepareScratch(216);
				for(int i = -1; i <= 4; i++) {
					for(int j = -1; j <= 4; j++) {
						for(int k = -1; k <= 4; k++) {
							result.Keys[offset] = new ChunkKey(key.X + (k << 3), key.Y + (i << 3), key.Z + (j << 3));
							result.Actives[offset] = true;
							offset++;
						}
					}
				}
				result.Count = 216;
				result.SetCached(key);
			}

			return _worldManager.FetchChunksFully(result, false, false, kind, entityId);
		}

		/// <summary>
		/// Fills tileIds for the box at position with extent size through one batched fetch. It
		/// returns true only if every touched chunk arrived, and then each chunk copies in its own
		/// overlapping part.
		/// </summary>
		public bool ReadTileIds(Vector3I position, Vector3I size, uint[] tileIds, ChunkFetch chunkScratch, TileAccessFlags accessFlags, ChunkFetchKind kind, EntityId entityId) {
			ChunkKey nearChunk = new ChunkKey(position);
			// Key of the box's last tile; for example, position x = 5 with size x = 10 ends at x =
			// 14, so the X loop visits the chunks at 0 and 8.
			ChunkKey farChunk = new ChunkKey(position + size - Vector3I.One);

			// Sized by tile count, which is an upper bound on how many chunks the box can touch.
			chunkScratch.PrepareScratch(size.X * size.Y * size.Z);

			for(int y = nearChunk.Y; y <= farChunk.Y; y += 8) {
				for(int z = nearChunk.Z; z <= farChunk.Z; z += 8) {
					for(int x = nearChunk.X; x <= farChunk.X; x += 8) {
						chunkScratch.Add(new ChunkKey(x, y, z));
					}
				}
			}

			chunkScratch.RequestWithKnownLifetime = true;
			FetchChunks(chunkScratch, accessFlags, kind, entityId);

			for(int i = 0; i < chunkScratch.Count; i++) {
				// One missing chunk makes the whole read fail before any tile is copied.
				if(chunkScratch.Chunks[i].V == null) {
					chunkScratch.Clear();
					return false;
				}
			}

			for(int i = 0; i < chunkScratch.Count; i++) {
				chunkScratch.Chunks[i].V.ReadTileIds(position, size, tileIds);
			}

			chunkScratch.Clear();
			chunkScratch.RequestWithKnownLifetime = false;
			return true;
		}

		/// <summary>
		/// Reads one Tile per listed position, in order, through a batched fetch. Chunks are
		/// requested for runs of consecutive positions, so the list reads best when positions that
		/// share a chunk are next to each other.
		/// </summary>
		public bool ReadTiles(Lyst<Vector3I> positions, Lyst<Tile> tilesResult, ChunkFetch chunkScratch, TileAccessFlags accessFlags, ChunkFetchKind kind, EntityId entityId) {
			// An empty list succeeds without touching the scratch or the result list.
			if(positions.Count == 0) {
				return true;
			}

			int size = positions.Count;
			Vector3I[] reads = positions.Internal;

			ChunkKey chunkKey = new ChunkKey(reads[0]);
			chunkScratch.PrepareScratch(size);
			chunkScratch.Add(chunkKey);

			for(int i = 1; i < size; i++) {
				Vector3I pos = reads[i];

				// Inside the current chunk means 0 to 7 tiles past the key on every axis; with a
				// key at x = 0, x = 7 stays and x = 8 starts a new key. Positions alternating A,
				// B, A add three keys.
				if(!(pos.X >= chunkKey.X && pos.X - chunkKey.X < 8 && pos.Y >= chunkKey.Y && pos.Y - chunkKey.Y < 8 && pos.Z >= chunkKey.Z) || !(pos.Z - chunkKey.Z < 8)) {
					chunkKey = new ChunkKey(pos);
					chunkScratch.Add(chunkKey);
				}
			}

			int chunks = chunkScratch.Count;
			ChunkHolder[] input = chunkScratch.Chunks;

			chunkScratch.RequestWithKnownLifetime = true;
			FetchChunks(chunkScratch, accessFlags, kind, entityId);

			// If any chunk is missing, nothing is written to tilesResult.
			for(int i = 0; i < chunks; i++) if(input[i].V == null) {
				chunkScratch.Clear();
				chunkScratch.RequestWithKnownLifetime = false;
				return false;
			}


			// The second pass must repeat the exact test from the first, so that offset advances
			// through input in step with the keys added there.
			int offset = 0;
			Chunk chunk = input[offset++].V;
			chunkKey = chunk.Key;
			TileConfigurationHolder[] tileConfigurationMap = GameContext.TileMapping;
			tilesResult.Prepare_internal(size);
			Tile[] output = tilesResult.Internal;
			for(int i = 0; i < size; i++) {
				Vector3I pos = reads[i];
				if(!(pos.X >= chunkKey.X && pos.X - chunkKey.X < 8 && pos.Y >= chunkKey.Y && pos.Y - chunkKey.Y < 8 && pos.Z >= chunkKey.Z) || !(pos.Z - chunkKey.Z < 8)) {
					chunk = input[offset++].V;
					chunkKey = chunk.Key;
				}
				var read = chunk.ReadTile(pos);
				// Each tile gets its configuration by looking up its id in the global tile
				// mapping.
				output[i] = new Tile(read, tileConfigurationMap[(int)read.TileId].V);
			}

			chunkScratch.Clear();
			chunkScratch.RequestWithKnownLifetime = false;
			return true;
		}

		/// <summary>
		/// Per-chunk variant: each chunk is fetched, read into tiles and released before the next
		/// one. The first failed fetch returns false, and tiles already keeps whatever earlier
		/// chunks wrote.
		/// </summary>
		public bool ReadTiles(Vector3I position, Vector3I size, Tile[] tiles, TileAccessFlags accessFlags, ChunkFetchKind kind, EntityId entityId) {
			ChunkKey nearChunk = new ChunkKey(position);
			ChunkKey farChunk = new ChunkKey(position + size - Vector3I.One);

			bool synchronousWait = TileAccessFlagsHelper.HasFlag(accessFlags, TileAccessFlags.SynchronousWait);
			bool synchronousWaitDontThrow = TileAccessFlagsHelper.HasFlag(accessFlags, TileAccessFlags.SynchronousWaitDontThrow);

			for(int y = nearChunk.Y; y <= farChunk.Y; y += 8) {
				for(int z = nearChunk.Z; z <= farChunk.Z; z += 8) {
					for(int x = nearChunk.X; x <= farChunk.X; x += 8) {
						ChunkKey chunkKey = new ChunkKey(x, y, z);
						Chunk chunk;
						if(!_worldManager.FetchChunk(chunkKey, synchronousWait, synchronousWaitDontThrow, kind, entityId, out chunk)) {
							return false;
						}
						chunk.ReadRegion(position, size, tiles);
						Chunk.Release(ref chunk);
					}
				}
			}

			return true;
		}

		public bool ReadTileIds(Vector3I position, Vector3I size, uint[] tiles, TileAccessFlags accessFlags, ChunkFetchKind kind, EntityId entityId) {
			ChunkKey nearChunk = new ChunkKey(position);
			ChunkKey farChunk = new ChunkKey(position + size - Vector3I.One);

			bool synchronousWait = TileAccessFlagsHelper.HasFlag(accessFlags, TileAccessFlags.SynchronousWait);
			bool synchronousWaitDontThrow = TileAccessFlagsHelper.HasFlag(accessFlags, TileAccessFlags.SynchronousWaitDontThrow);

			for(int y = nearChunk.Y; y <= farChunk.Y; y += 8) {
				for(int z = nearChunk.Z; z <= farChunk.Z; z += 8) {
					for(int x = nearChunk.X; x <= farChunk.X; x += 8) {
						ChunkKey chunkKey = new ChunkKey(x, y, z);
						Chunk chunk;
						if(!_worldManager.FetchChunk(chunkKey, synchronousWait, synchronousWaitDontThrow, kind, entityId, out chunk)) {
							return false;
						}
						chunk.ReadTileIds(position, size, tiles);
						Chunk.Release(ref chunk);
					}
				}
			}

			return true;
		}

		/// <summary>
		/// Unlike ReadTileIds, a failed chunk does not stop the loop: every chunk that can be
		/// fetched is copied, and false only reports that some part of the box is missing.
		/// </summary>
		public bool ReadTileIdsEagerly(Vector3I position, Vector3I size, uint[] tiles, TileAccessFlags accessFlags, ChunkFetchKind kind, EntityId entityId) {
			ChunkKey nearChunk = new ChunkKey(position);
			ChunkKey farChunk = new ChunkKey(position + size - Vector3I.One);

			bool result = true;
			bool synchronousWait = TileAccessFlagsHelper.HasFlag(accessFlags, TileAccessFlags.SynchronousWait);
			bool synchronousWaitDontThrow = TileAccessFlagsHelper.HasFlag(accessFlags, TileAccessFlags.SynchronousWaitDontThrow);

			for(int y = nearChunk.Y; y <= farChunk.Y; y += 8) {
				for(int z = nearChunk.Z; z <= farChunk.Z; z += 8) {
					for(int x = nearChunk.X; x <= farChunk.X; x += 8) {
						ChunkKey chunkKey = new ChunkKey(x, y, z);
						Chunk chunk;
						if(!_worldManager.FetchChunk(chunkKey, synchronousWait, synchronousWaitDontThrow, kind, entityId, out chunk)) {
							result = false;
						} else {
							chunk.ReadTileIds(position, size, tiles);
							Chunk.Release(ref chunk);
						}
					}
				}
			}

			return result;
		}

		public bool ReadTile(Vector3I position, TileAccessFlags accessFlags, ChunkFetchKind kind, EntityId entityId, out Tile result) {
			// On a failed fetch, the caller gets a default Tile together with false.
			result = new Tile();

			ChunkKey chunkKey = new ChunkKey(position);
			Chunk chunk;
			if(!_worldManager.FetchChunk(chunkKey, TileAccessFlagsHelper.HasFlag(accessFlags, TileAccessFlags.SynchronousWait), TileAccessFlagsHelper.HasFlag(accessFlags, TileAccessFlags.SynchronousWaitDontThrow), kind, entityId, out chunk)) {
				return false;
			}
			ChunkTile tile = chunk.ReadTile(position);
			Chunk.Release(ref chunk);
			result = new Tile(tile, GameContext.TileMapping[(int)tile.TileId].V);
			return true;
		}

		public bool ReadLighting(Vector3I position, TileAccessFlags accessFlags, ChunkFetchKind kind, EntityId entityId, out TileLight tileLight, out TileLight tileEmissive) {
			tileLight = new TileLight();
			tileEmissive = new TileLight();

			ChunkKey chunkKey = new ChunkKey(position);
			Chunk chunk;
			if(!_worldManager.FetchChunk(chunkKey, TileAccessFlagsHelper.HasFlag(accessFlags, TileAccessFlags.SynchronousWait), TileAccessFlagsHelper.HasFlag(accessFlags, TileAccessFlags.SynchronousWaitDontThrow), kind, entityId, out chunk)) {
				return false;
			}

			// A fetched chunk can still fail to supply lighting; that outcome is passed on as the
			// result.
			bool result = chunk.TryReadLighting(position, out tileLight, out tileEmissive);
			Chunk.Release(ref chunk);
			return result;
		}

		/// <summary>
		/// Writes tile at position, queues the change for clients and subscribers, and returns
		/// false only when the chunk cannot be fetched. Writing the tile that is already there
		/// releases the chunk and returns true without recording anything.
		/// </summary>
		public bool PlaceTile(Vector3I position, Tile tile, TileAccessFlags accessFlags, ChunkFetchKind kind, EntityId entityId) {
			ChunkKey chunkKey = new ChunkKey(position);
			Chunk chunk;
			if(!_worldManager.FetchChunk(chunkKey, TileAccessFlagsHelper.HasFlag(accessFlags, TileAccessFlags.SynchronousWait), TileAccessFlagsHelper.HasFlag(accessFlags, TileAccessFlags.SynchronousWaitDontThrow), kind, entityId, out chunk)) {
				return false;
			}

			ChunkTile oldTile = chunk.Read(position);
			if(oldTile != tile.ChunkTile) {
				Chunk newChunk = chunk.MakeNewRevision();
				Chunk.Release(ref chunk);

				// Relighting runs before newChunk is written or handed to SetChunk, so its reads
				// go through the manager rather than the new revision.
				Pair<TileLight, TileLight> lighting = QuickRelight(position, tile.ChunkTile, kind, entityId);
				newChunk.Write(position, tile.ChunkTile, lighting.A, lighting.B);
				_worldManager.SetChunk(newChunk);
				Chunk.Release(ref newChunk);

				// Repeated writes to the same position in a row overwrite the last entry, so
				// clients receive only the final tile.
				if(_tileChanges.Count == 0 || _tileChanges[_tileChanges.Count - 1].Position != position) {
					_tileChanges.Add(new TileChange(position, tile.ChunkTile));
				} else {
					_tileChanges[_tileChanges.Count - 1] = new TileChange(position, tile.ChunkTile);
				}

				// This flag skips only the activity lists; the tile change above is still queued
				// for clients.
				if(!TileAccessFlagsHelper.HasFlag(accessFlags, TileAccessFlags.SuppressChangedChunkSubscription)) {
					// Contains(position) tests whether the most recently added chunk already
					// covers this tile, so bursts within one chunk add its key once.
					if(_recentlyChangedChunks.Count == 0 || !_recentlyChangedChunks[_recentlyChangedChunks.Count - 1].Contains(position)) {
						_recentlyChangedChunks.Add(chunkKey);
					}
					TileConfiguration oldConfig = GameContext.TileMapping[(int)oldTile.TileId].V;

					if(tile.Configuration.SignificantTileChange(oldConfig)) {
						if(_recentlyChangedSignificantChunks.Count == 0 || !_recentlyChangedSignificantChunks[_recentlyChangedSignificantChunks.Count - 1].Contains(position)) {
							_recentlyChangedSignificantChunks.Add(chunkKey);
						}
					}

				}

			} else {
				Chunk.Release(ref chunk);
			}
			return true;
		}

		/// <summary>
		/// The region goes to the manager and into both pending lists, one for client broadcast and
		/// one for the activity database.
		/// </summary>
		public void DropChunks(DroppedChunkRegion region) {
			_worldManager.DropChunks(region);
			_droppedChunkChanges.Add(region);
			_recentlyDroppedChunkRegions.Add(region);
		}

		private void ReadMaxLighting(Vector3I position, TileAccessFlags accessFlags, ChunkFetchKind kind, EntityId entityId, ref TileLight newLight, ref TileLight newEmissive) {
			// Both lights already at white cannot be raised by a channel-wise max, so the
			// neighbour read is skipped.
			if(newLight == TileLight.White && newEmissive == TileLight.White) return;
			
			TileLight light;
			TileLight emissive;
			// An unreadable neighbour leaves the running values as they were.
			if(!ReadLighting(position, accessFlags, kind, entityId, out light, out emissive)) return;

			newLight.Lighting = ColorMath.Max(newLight.Lighting, light.Lighting);
			newEmissive.Lighting = ColorMath.Max(newEmissive.Lighting, emissive.Lighting);
		}

		/// <summary>
		/// Estimates lighting for a tile about to be written at position. If the lighting there
		/// cannot be read, the result is white base light with zero emissive. A solid new tile, or
		/// a non-emitting one placed where the current tile is not solid, keeps the existing
		/// lighting. Otherwise base light becomes the channel-wise max of its own and its six face
		/// neighbours' light, floored at 75 on each colour channel. The emissive half of the result
		/// is the value read at the start.
		/// </summary>
		private Pair<TileLight, TileLight> QuickRelight(Vector3I position, ChunkTile tile, ChunkFetchKind kind, EntityId entityId) {
			TileLight baseTileLight;
			TileLight emissiveTileLight;

			if(!ReadLighting(position, TileAccessFlags.None, kind, entityId, out baseTileLight, out emissiveTileLight)) {
				return new Pair<TileLight, TileLight>(TileLight.White, TileLight.Zero);
			}

			if(GameContext.TileMapping[(int)tile.TileId].V.Solid) {
				return new Pair<TileLight, TileLight>(baseTileLight, emissiveTileLight);
			}

			Tile headTile;
			if(!ReadTile(position, TileAccessFlags.None, kind, entityId, out headTile)) {
				throw new Exception("Failed to load tile, should have been due to context");
			}

			bool headEmitting = GameContext.TileMapping[(int)tile.TileId].V.LightEmitter;

			if(!headTile.Configuration.Solid && !headEmitting) {
				return new Pair<TileLight, TileLight>(baseTileLight, emissiveTileLight);
			}

			TileLight mod = baseTileLight;
			TileLight modE = emissiveTileLight;


			ReadMaxLighting(position + new Vector3I(0, 1, 0), TileAccessFlags.None, kind, entityId, ref mod, ref modE);
			ReadMaxLighting(position + new Vector3I(0, -1, 0), TileAccessFlags.None, kind, entityId, ref mod, ref modE);
			ReadMaxLighting(position + new Vector3I(1, 0, 0), TileAccessFlags.None, kind, entityId, ref mod, ref modE);
			ReadMaxLighting(position + new Vector3I(-1, 0, 0), TileAccessFlags.None, kind, entityId, ref mod, ref modE);
			ReadMaxLighting(position + new Vector3I(0, 0, 1), TileAccessFlags.None, kind, entityId, ref mod, ref modE);
			ReadMaxLighting(position + new Vector3I(0, 0, -1), TileAccessFlags.None, kind, entityId, ref mod, ref modE);
			RootedColor minimumLight = new RootedColor(75, 75, 75, 255);
			mod.Lighting = ColorMath.Max(minimumLight, mod.Lighting);

			if(headEmitting) {
				modE.Lighting = ColorMath.Max(GameContext.TileMapping[(int)tile.TileId].V.EmissiveColorPreCalced, modE.Lighting);
			} else {
				modE.Lighting.R -= (byte)(modE.Lighting.R >> 2);
				modE.Lighting.G -= (byte)(modE.Lighting.G >> 2);
				modE.Lighting.B -= (byte)(modE.Lighting.B >> 2);
				modE.Lighting.A -= (byte)(modE.Lighting.A >> 2);
			}

			return new Pair<TileLight, TileLight>(mod, emissiveTileLight);
		}

		/// <summary>
		/// Publishes the recent chunk lists and dropped regions to the chunk activity database,
		/// then empties them so the next tick starts fresh.
		/// </summary>
		public void Update(Timestep step, Universe universe) {
			using(new TraceScope(TraceKeys.World_Update)) {
				ServerContext.ChunkActivityDatabase.SetRecentlyChangedChunks(_recentlyChangedChunks, _recentlyChangedSignificantChunks, _recentlyDroppedChunkRegions);

				_recentlyChangedChunks.ClearDontZero();
				_recentlyChangedSignificantChunks.ClearDontZero();
				_recentlyDroppedChunkRegions.ClearDontZero();
			}
		}

		/// <summary>
		/// Every viewport gets all queued tile updates in order, then all dropped regions. The
		/// queues are emptied after the loop even when views is empty.
		/// </summary>
		public void SendChunkPackets(Timestep step, List<ClientViewport> views) {
			if(_tileChanges.Count > 0 || _droppedChunkChanges.Count > 0) {
				foreach(ClientViewport clientViewport in views) {
					foreach(TileChange tileChange in _tileChanges) {
						clientViewport.SendTileUpdate(step, tileChange.Position, tileChange.Tile);
					}

					foreach(DroppedChunkRegion droppedChunkRegion in _droppedChunkChanges) {
						clientViewport.SendDropChunks(step, droppedChunkRegion.NearKey, droppedChunkRegion.FarKey);

					}
				}

				_tileChanges.ClearDontZero();
				_droppedChunkChanges.ClearDontZero();
			}
		}

		/// <summary>
		/// On success every chunks[i].V holds a reference acquired with the UnknownChunkFetch tag,
		/// and the caller must release it. The manager's own fetch reference is released right
		/// away. If one fetch fails, the references taken so far are released and false is
		/// returned.
		/// </summary>
		public bool FetchChunks(ChunkKey[] keys, ChunkHolder[] chunks, int count, ChunkFetchKind kind, EntityId entityId) {
			for(int i = 0; i < count; i++) {
				Chunk chunk;
				if(_worldManager.FetchChunk(keys[i], false, false, kind, entityId, out chunk)) {
					chunk.Acquire(CT.UnknownChunkFetch);
					chunks[i].V = chunk;
					Chunk.Release(ref chunk);
				} else {
					for(int j = 0; j < i; j++) Chunk.Release(ref chunks[j].V, CT.UnknownChunkFetch);
					return false;
				}
			}
			return true;
		}

		/// <summary>
		/// Success is not returned; callers check each entry of fetches.Chunks for null, as the
		/// ReadTileIds and ReadTiles overloads that take a scratch do.
		/// </summary>
		public void FetchChunks(ChunkFetch fetches, TileAccessFlags accessFlags, ChunkFetchKind kind, EntityId entityId) {
			_worldManager.FetchChunks(fetches, TileAccessFlagsHelper.HasFlag(accessFlags, TileAccessFlags.SynchronousWait), TileAccessFlagsHelper.HasFlag(accessFlags, TileAccessFlags.SynchronousWaitDontThrow), kind, entityId);
		}

		/// <summary>
		/// The hint methods pass their arguments straight to the manager.
		/// </summary>
		public void HintChunks(ChunkKey[] chunks, int count, ChunkFetchKind kind, EntityId entityId) {
			_worldManager.HintChunks(chunks, count, kind, entityId);
		}
		public bool HintChunk(ChunkKey chunk, ChunkFetchKind kind, EntityId entityId) {
			return _worldManager.HintChunk(chunk, kind, entityId);
		}
		public bool HintChunk27(ChunkKey chunk, ChunkFetchKind kind, EntityId entityId) {
			return _worldManager.HintChunk27(chunk, kind, entityId);
		}

		public void RegisterWorldGenIdleEvent(Event idleEvent) {
			_worldManager.RegisterWorldGenIdleEvent(idleEvent);
		}
	}
}
