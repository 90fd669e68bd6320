/*
 * Abstract chunk store that World delegates to. Subclasses supply single and batched chunk fetches
 * with optional synchronous waiting, storing a new chunk revision, dropping chunk regions, chunk
 * hints, world-generation idle events and night transition mode. Dispose() calls the protected
 * Dispose(true) hook.
 */
using System.Runtime.CompilerServices;
using System.Runtime.ConstrainedExecution;
using System.Runtime.Versioning;
using Plukit.Base;
using Dornenor.Core;
using Dornenor.Items;
using Dornenor.Logic;
using Dornenor.Tiles;

namespace Dornenor.Logic {
	public abstract class WorldManager {
		public abstract bool FetchChunk(ChunkKey key, bool synchronousWait, bool synchronousWaitDontThrow, ChunkFetchKind kind, EntityId entityId, out Chunk chunk);

		public abstract void FetchChunks(ChunkFetch fetches, bool synchronousWait, bool synchronousWaitDontThrow, ChunkFetchKind kind, EntityId entityId);

		/// <summary>
		/// The neighbourhood methods in World return this call's result directly, while plain
		/// FetchChunks reports through the fetch entries alone.
		/// </summary>
		public abstract bool FetchChunksFully(ChunkFetch fetches, bool synchronousWait, bool synchronousWaitDontThrow, ChunkFetchKind kind, EntityId entityId);

		public void Dispose() {
			Dispose(true);
		}

		protected abstract void Dispose(bool disposing);

		/// <summary>
		/// World passes each new revision here after writing it, then releases its own reference.
		/// </summary>
		public abstract void SetChunk(Chunk chunk);

		public abstract void DropChunks(DroppedChunkRegion region);
		public abstract void HandleChunkDrops(DroppedChunkRegion region);
		public abstract void HandleTileUpdate(Vector3I position, ChunkTile tile);

		public abstract void HintChunks(ChunkKey[] chunks, int count, ChunkFetchKind kind, EntityId entityId);
		public abstract bool HintChunk(ChunkKey chunk, ChunkFetchKind kind, EntityId entityId);
		public abstract bool HintChunk27(ChunkKey chunk, ChunkFetchKind kind, EntityId entityId);

		public abstract void RegisterWorldGenIdleEvent(Event idleEvent);
		public abstract void SetNightTransitionMode(bool nightTransitionActive);
	}
}
