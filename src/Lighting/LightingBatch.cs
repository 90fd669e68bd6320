/*
 * Holds its own set of chunk revisions and recomputes ray and bounce lighting over them, serving
 * LightingManager's reads through the chunk facade. Acquire and Release bracket each use; Release
 * gives back every held chunk and empties every collection so the batch can be reused.
 * RegisterNotifiedChunk lists the chunks the batch must hold and those to relight. Process writes
 * new ray values first, queues the neighbours of each chunk that changed, then runs bounce
 * lighting, which reads those ray values back through this facade. Reading a key that is not in
 * Chunks throws.
 */
using System;
using Plukit.Base;
using Dornenor.Collections;
using Dornenor.Core;
using Dornenor.Tiles;
using Dornenor.Trace;

namespace Dornenor.Lighting {
	public sealed class LightingBatch : LightingManager.IChunkFacade {
		/// <summary>
		/// Keys whose chunk got a new revision during Process; each key's 27 surrounding chunks are
		/// then queued for bounce relighting.
		/// </summary>
		internal readonly ChunkKeyUniqueQueue ChangedChunks = new ChunkKeyUniqueQueue();
		/// <summary>
		/// One held revision per key; every read and register step throws when a key is absent.
		/// </summary>
		internal ChunkKeyMap<Chunk> Chunks = new ChunkKeyMap<Chunk>();
		/// <summary>
		/// Keys already registered, so a repeated RegisterNotifiedChunk call adds nothing.
		/// </summary>
		internal readonly ChunkKeySet NotifiedChunks = new ChunkKeySet();

		internal readonly ChunkKeyUniqueQueue RelitBounceChunks = new ChunkKeyUniqueQueue();
		internal readonly ChunkKeyUniqueQueue RelitRayChunks = new ChunkKeyUniqueQueue();
		public ChunkFetch RequiredChunksFetch = new ChunkFetch();
		/// <summary>
		/// Maps each required key to its position in RequiredChunksFetch; it is what keeps
		/// additions to that list from repeating.
		/// </summary>
		public ChunkKeyMap<long> RequiredChunksFetchIndex = new ChunkKeyMap<long>();
		private bool _acquired;

		/// <summary>
		/// Throws if already acquired, so a batch cannot be taken twice without a Release in
		/// between.
		/// </summary>
		public void Acquire() {
			if (_acquired) {
				throw new Exception("State error.");
			}
			_acquired = true;
		}

		public void Release() {
			if (!_acquired) {
				throw new Exception("State error.");
			}
			_acquired = false;
			foreach (var pair in Chunks) {
				var value = pair.Value;
				Chunk.Release(ref value, CT.LightingBatch);
			}
			Chunks.Clear();
			ChangedChunks.Clear();
			NotifiedChunks.Clear();
			RelitBounceChunks.Clear();
			RelitRayChunks.Clear();
			RequiredChunksFetch.Clear();
			RequiredChunksFetchIndex.Clear();
		}

		/// <summary>
		/// SupportsPrefetching returns false, and LightingManager prefetches only when it returns
		/// true.
		/// </summary>
		public bool PrefetchChunk(ChunkKey key) {
			throw new Exception();
		}

		public void ReadTiles(ChunkKey key, Tile[] tiles) {
			if (!Chunks.TryGetValue(key, out var chunk)) {
				throw new Exception();
			}
			chunk.CopyTiles(tiles);
		}

		public void ReadRayLighting(ChunkKey key, TileSun[] lighting) {
			if (!Chunks.TryGetValue(key, out var chunk)) {
				throw new Exception();
			}
			chunk.CopyRayLights(lighting);
		}

		public unsafe void ReadSolid(ChunkKey key, bool* buffer, int offset, int zstride, int ystride) {
			if (!Chunks.TryGetValue(key, out var chunk)) {
				throw new Exception("Tried to read chunk outside of the batch. Key:" + key);
			}
			chunk.ReadSolid(buffer, offset, zstride, ystride);
		}

		public bool SupportsPrefetching() {
			return false;
		}

		public void ReadTiles(ChunkKey key, Tile[] tiles, int offset, int zstride, int ystride) {
			if (!Chunks.TryGetValue(key, out var chunk)) {
				throw new Exception();
			}
			chunk.ReadTiles(tiles, offset, zstride, ystride);
		}

		/// <summary>
		/// Never returns false: a position in a chunk outside the batch throws instead. The stored
		/// tile is paired with its mapped configuration.
		/// </summary>
		public bool ReadTile(Vector3I position, out Tile tile) {
			if (!Chunks.TryGetValue(new ChunkKey(position), out var chunk)) {
				throw new Exception();
			}
			var chunkTile = chunk.ReadTile(position);
			tile = new Tile(chunkTile, GameContext.TileMapping[chunkTile.TileId].V);
			return true;
		}

		/// <summary>
		/// Each newly notified chunk can add up to 2700 keys, so the limit can be passed by one
		/// registration.
		/// </summary>
		public bool IsAtLimit() {
			return RequiredChunksFetch.Count >= Constants.LightingBatchChunkFetchLimit;
		}

		public void RegisterNotifiedChunk(ChunkKey key) {
			if (!NotifiedChunks.Add(key)) {
				return;
			}

			// Ray chunks: Y offsets -3..0 and X, Z offsets -3..3 chunks (196 keys),
			// RayLightedChunkRegion mirrored in Y. Offsets are in tiles, 8 per chunk.
			for (var i = -3; i <= 0; i++) {
				for (var j = -3; j <= 3; j++) {
					for (var k = -3; k <= 3; k++) {
						RelitRayChunks.Enqueue(new ChunkKey(key.X + 8 * k, key.Y + 8 * i, key.Z + 8 * j));
					}
				}
			}

			// Bounce chunks: the notified chunk and its 26 neighbours, the same box as
			// BounceLightedChunkRegion.
			for (var l = -1; l <= 1; l++) {
				for (var m = -1; m <= 1; m++) {
					for (var n = -1; n <= 1; n++) {
						RelitBounceChunks.Enqueue(new ChunkKey(key.X + 8 * n, key.Y + 8 * l, key.Z + 8 * m));
					}
				}
			}

			// Required chunks: Y -7..4 by X and Z -7..7, 12 × 15 × 15 = 2700 keys. Indexed keys
			// are skipped, so each key keeps its first position.
			for (var i = -7; i <= 4; i++) {
				for (var j = -7; j <= 7; j++) {
					for (var k = -7; k <= 7; k++) {
						var chunkKey = new ChunkKey(key.X + 8 * k, key.Y + 8 * i, key.Z + 8 * j);
						if (RequiredChunksFetchIndex.ContainsKey(chunkKey)) {
							continue;
						}
						var count = RequiredChunksFetch.Count;
						RequiredChunksFetch.Add(chunkKey);
						RequiredChunksFetchIndex[chunkKey] = count;
					}
				}
			}
		}

		/// <summary>
		/// Only keys queued for ray relighting count, not every chunk held in Chunks.
		/// </summary>
		public bool InBatchRegion(ChunkKey key) {
			return RelitRayChunks.Contains(key);
		}

		public void Process(LightingManager lightingManager, LightingManager.ComputeState state) {
			using (new TraceScope(TraceKeys.LightingBatchProcess)) {
				// The ray pass runs first because bounce lighting below reads ray values through
				// ReadRayLighting.
				foreach (var relitRayChunk in RelitRayChunks) {
					var values = lightingManager.DetermineRayValues(state, relitRayChunk, this);
					RegisterRays(relitRayChunk, ref values);
				}
				// Only changes from the ray pass spread bounce work; changes made by the bounce
				// pass below queue nothing more.
				foreach (var changedKey in ChangedChunks) {
					for (var i = -1; i <= 1; i++) {
						for (var j = -1; j <= 1; j++) {
							for (var k = -1; k <= 1; k++) {
								RelitBounceChunks.Enqueue(new ChunkKey(changedKey.X + 8 * k, changedKey.Y + 8 * i, changedKey.Z + 8 * j));
							}
						}
					}
				}

				foreach (var relitBounceChunk in RelitBounceChunks) {
					var pair = lightingManager.DetermineBounceLighting(state, relitBounceChunk, this);
					var lighting = pair.A;
					var emissive = pair.B;
					RegisterBounces(relitBounceChunk, ref lighting, ref emissive);
				}
			}
		}

		/// <summary>
		/// Both arrays are null for an all-solid chunk. On a mismatch they are handed to
		/// SetLighting by reference; only matched arrays are released here.
		/// </summary>
		private void RegisterBounces(ChunkKey key, ref TileLight[] lighting, ref TileLight[] emissive) {
			if (!Chunks.TryGetValue(key, out var chunk)) {
				throw new Exception();
			}
			if (!chunk.MatchLighting(lighting, emissive)) {
				var newRevision = chunk.MakeNewRevision(CT.LightingBatch);
				newRevision.SetLighting(ref lighting, ref emissive, default(Timestep));
				Chunks[newRevision.Key] = newRevision;
				ChangedChunks.Enqueue(chunk.Key);
				Chunk.Release(ref chunk, CT.LightingBatch);
			} else {
				if (lighting != null) {
					Allocator.TileLightAllocator.Release(ref lighting);
				}
				if (emissive != null) {
					Allocator.TileLightAllocator.Release(ref emissive);
				}
			}
		}

		/// <summary>
		/// The ray array is released whenever it is non-null, whether it was written into a new
		/// revision or matched.
		/// </summary>
		private void RegisterRays(ChunkKey key, ref TileSun[] rayValues) {
			if (!Chunks.TryGetValue(key, out var chunk)) {
				throw new Exception();
			}
			if (!chunk.MatchRayLights(rayValues)) {
				var newRevision = chunk.MakeNewRevision(CT.LightingBatch);
				newRevision.WriteRayLights(rayValues);
				Chunks[newRevision.Key] = newRevision;
				ChangedChunks.Enqueue(chunk.Key);
				Chunk.Release(ref chunk, CT.LightingBatch);
			}
			if (rayValues != null) {
				Allocator.TileSunAllocator.Release(ref rayValues);
			}
		}
	}
}
