/*
 * Base for a per-client view. It keeps a set of known entity ids through register, unregister and
 * lookup calls. Subclasses supply packet, tile-update and chunk-drop sending, entity visibility
 * tests, player identification, components and connection shutdown.
 */
using Plukit.Base;
using Dornenor.Collections;
using Dornenor.Data;
using Dornenor.Tiles;

namespace Dornenor.Logic {
	public abstract class ClientViewport {
		private readonly EntityIdSet _knownEntities = new EntityIdSet();

		public bool EntityIdKnown(EntityId id) {
			return _knownEntities.Contains(id);
		}

		public void RegisterEntityId(EntityId id) {
			_knownEntities.Add(id);
		}

		public void UnregisterEntityId(EntityId id) {
			_knownEntities.Remove(id);
		}

		public abstract void SendPacket(DataPacket packet);
		public abstract bool EntityWithinView(Entity entity);
		public abstract void SendTileUpdate(Timestep step, Vector3I location, ChunkTile tile);
		public abstract void SendDropChunks(
			Timestep step,
			ChunkKey nearKey,
			ChunkKey farKey);

		public abstract bool IsControlledPlayerId(EntityId id);
		public abstract void ErrorAndCloseConnection(string message);
		public abstract Components GetComponents();
		public abstract bool TryGetPlayerId(out EntityId playerId);
	}
}
