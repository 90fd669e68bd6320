/*
 * Answers questions about the player entity tied to ConnectionEntityId and posts that player's
 * console messages as chat. Every method first resolves the entity through the server. When the id
 * is null or the entity is not found, messages are dropped and the status queries return false.
 */
using Plukit.Base;
using Dornenor.Data;
using Dornenor.Player;

namespace Dornenor.Server {
	public sealed partial class ClientServerConnection {
	
		public void HandleConsoleMessage(string message, Plukit.Base.Timestep step) {
			if (!ConnectionEntityId.IsNull()) {
				Logic.Entity entity;
				if (_server.TryGetEntity(ConnectionEntityId, out entity)) {
					var blob = Plukit.Base.BlobAllocator.Blob(true);
					blob.SetLong("id", ConnectionEntityId.Id);
					blob.SetString("nick", entity.PlayerEntityLogic.DisplayName());
					blob.SetString("message", message);
					// The EntitySay packet carries the id, display name and text, and is added to
					// the server's history under this entity.
					_server.AddHistoryPacket(Allocator.DataPacketAllocator.Allocate().Initialize(DataPacketKind.EntitySay, blob), ConnectionEntityId);
					Plukit.Base.Blob.Deallocate(ref blob);
				}
			}
		}
		public bool IsRequestingPause() {
			if (!ConnectionEntityId.IsNull()) {
				Logic.Entity entity;
				if (_server.TryGetEntity(ConnectionEntityId, out entity)) {
					var logic = entity.PlayerEntityLogic;
					return logic.IsRequestingPause();
				}
			}
			return false;
		}
		public bool IsSleeping() {
			if (!ConnectionEntityId.IsNull()) {
				Logic.Entity entity;
				if (_server.TryGetEntity(ConnectionEntityId, out entity)) {
					var logic = entity.PlayerEntityLogic;
					return logic.IsSleeping();
				}
			}
			return false;
		}
		public bool IsFainted() {
			if (!ConnectionEntityId.IsNull()) {
				Logic.Entity entity;
				if (_server.TryGetEntity(ConnectionEntityId, out entity)) {
					var logic = entity.PlayerEntityLogic;
					return logic.IsFainted();
				}
			}
			return false;
		}
	}
}
