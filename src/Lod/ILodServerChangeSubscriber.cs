/*
 * Receives batches of changed LodChunkKey values through Notify.
 */
using Plukit.Base;

namespace Dornenor.Lod {
	public interface ILodServerChangeSubscriber {
		void Notify(Lyst<LodChunkKey> changes);
	}
}
