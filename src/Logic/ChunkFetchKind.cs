/*
 * Tags each chunk fetch with the subsystem or situation requesting it, such as synchronous reads,
 * player actions, lighting, rendering or physics. Values are implicit, from zero for Synchronous
 * upward.
 */
namespace Dornenor.Logic {
	public enum ChunkFetchKind {
		Synchronous,
		PlayerEntityChunkRadiusHint,
		ClientChunkSubscribe,
		PlayerChunkFetch,
		PlayerAction,
		NonPlayerEntityChunkRadiusHint,
		ClientLightingWorker,
		ClientQuickRelight,
		LivingWorld,
		NonPlayerEntityAction,
		LightingServer,
		DestructionEntity,
		PathFinder,
		LodServer,
		ChunkRenderer,
		ClientWorldManager,
		TileStateEntityPrefetcher,
		MerchantTotem,
		TotemTileRegionBatch,
		LivingWorldGathering,
		ImportExport,
		DropChunks,
		AvatarPhysics,
		EntityPhysics,
	}
}
