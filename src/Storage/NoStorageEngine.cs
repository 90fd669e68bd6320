/*
 * Chunk activity engine that persists nothing; each Update only empties the store's Added
 * collection.
 */
namespace Dornenor.Storage {
	internal sealed class NoStorageEngine : IChunkActivityStorageEngine {
		
		private readonly ChunkActivityDatabase.Store _store;

		public NoStorageEngine(ChunkActivityDatabase.Store store) {
			_store = store;
		}
		
		public void Dispose() {
		}
		
		public void Update() {
			_store.Added.Clear();
		}
	}
}
