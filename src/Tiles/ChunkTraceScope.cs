/*
 * Trace points along a chunk's path through database loads and saves, generation, subscription,
 * data transfer, pending requests and render building; None is zero.
 */
namespace Dornenor.Tiles {
	public enum ChunkTraceScope {
		None,
		ServerChunkDatabaseLoaded,
		ServerGeneratedChunk,
		ServerChunkDatabaseSaved,
		ServerChunkSubscribeReceived,
		ClientChunkSubscribe,
		ClientChunkData,
		RenderReady,
		ClientChunkPendingRequest,
		ServerChunkData,
		BuildRenderChunk,
		ClientChunkPendingRequestDenied,
		BuildRenderChunkCompleted,
		ServerChunkPending
	}
}
