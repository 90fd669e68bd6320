/*
 * Members name chunk holders such as facades, pending batches, caches, render chunks and the
 * client world manager; Unknown is zero.
 */
namespace Dornenor.Tiles {
	public enum CT {
		Unknown,
		ChuckFacade,
		PendingBatch,
		RenderChunkNeighbour,
		SWMChunkCache,
		SWMSaveChunks,
		RenderChunk,
		ServerChunkCache,
		SWWorkerMChunkCache,
		LightingBatch,
		UnknownChunkFetch,
		ChunkFacadeWriteChunks,
		ChunkFacadeReadChunks,
		ChunkRendererNCT,
		ClientWorldManager
	}
}
