/*
 * TileAccessFlagsHelper checks flag masks. ItemFacade is an abstract contract for reading and
 * changing tiles on behalf of an entity or the server. Most edits come in pairs: a Can... query
 * that reports whether an action is permitted, and a matching method that performs it. Each call
 * takes access flags, a chunk fetch kind and an entity id that decide how chunks are fetched and
 * which checks apply.
 */
using Plukit.Base;
using Dornenor.Logic;
using Dornenor.Tiles;

namespace Dornenor.Items {
    using System.Diagnostics.CodeAnalysis;

    public static class TileAccessFlagsHelper
    {
        /// <summary>
        /// True only when every bit of accessFlag is set in value. With value = A|B, accessFlag A
        /// gives true and A|C gives false. A mask with no bits set always gives true.
        /// </summary>
        public static bool HasFlag(TileAccessFlags value, TileAccessFlags accessFlag)
        {
            return (value & accessFlag) == accessFlag;
        }
    }

    public abstract class ItemFacade {

        /// <summary>
        /// Resolves the core position of the compound tile covering location and reports through
        /// the return value whether one was found.
        /// </summary>
        public abstract bool FindCompoundTileCore(Vector3I location, TileAccessFlags accessFlags, ChunkFetchKind kind, EntityId entityId, out Vector3I core);
        /// <summary>
        /// Same lookup as FindCompoundTileCore, but it also returns the tile it read.
        /// </summary>
        public abstract bool FindReadCompoundTileCore(Vector3I location, TileAccessFlags accessFlags, ChunkFetchKind kind, EntityId entityId, out Vector3I core, out Tile tile);

        public abstract bool CanRemoveTile(Entity entity, Vector3I location, TileAccessFlags accessFlags, ChunkFetchKind kind, EntityId entityId);
        /// <summary>
        /// Overload that also passes back a notification code describing why removal is refused.
        /// </summary>
        public abstract bool CanRemoveTile(Entity entity, Vector3I location, TileAccessFlags accessFlags, ChunkFetchKind kind, EntityId entityId, out string notificationCode);
        public abstract void RemoveTile(Entity entity, Vector3I location, TileAccessFlags accessFlags, ChunkFetchKind kind, EntityId entityId);

        public abstract bool CanPlaceTile(Entity entity, Vector3I location, Tile tile, TileAccessFlags accessFlags, ChunkFetchKind kind, EntityId entityId);
        public abstract void PlaceTile(Entity entity, Vector3I location, Tile tile, TileAccessFlags accessFlags, ChunkFetchKind kind, EntityId entityId);

        public abstract bool CanReplaceTile(Entity entity, Vector3I location, Tile tile, TileAccessFlags accessFlags, ChunkFetchKind kind, EntityId entityId);
        /// <summary>
        /// Unlike PlaceTile, replacing accepts a Blob of tile data that goes along with the new
        /// tile.
        /// </summary>
        public abstract void ReplaceTile(Entity entity, Vector3I location, Tile tile, Blob tselData, TileAccessFlags accessFlags, ChunkFetchKind kind, EntityId entityId);

        /// <summary>
        /// The server variants take no Entity, so no entity is supplied to the check.
        /// </summary>
        public abstract bool CanServerPlaceTile(Vector3I location, Tile tile, TileAccessFlags accessFlags, ChunkFetchKind kind, EntityId entityId);
        public abstract void ServerPlaceTile(Vector3I location, Tile tile, TileAccessFlags accessFlags, ChunkFetchKind kind, EntityId entityId);

        public abstract bool CanInteractWithTile(Entity entity, Vector3F location, ChunkFetchKind kind, EntityId entityId);
        public abstract bool CanInteractWithEntity(Entity entity, Entity lookedAtEntity);
    }
}
