/*
 * Internal chunk activity storage with Update and a Dispose method declared directly, not through
 * IDisposable.
 */
namespace Dornenor.Storage {
	interface IChunkActivityStorageEngine {
		void Dispose();
		void Update();
	}
}
