/*
 * Writes player entity state through each player's logic object and tracks when each kind of data
 * was last saved. SavePlayerData scans the universe for entities with player logic and persists
 * the chosen kind for every one not marked PreventPersistence. It then stamps the matching time
 * that EntityPersistenceManager reads. The connect and disconnect paths persist one entity
 * directly, and the disconnect path also removes that player's database entry.
 */
using System;
using Plukit.Base;
using Dornenor.Logic;
using Dornenor.Network;
using Dornenor.Trace;
using System.Collections.Generic;
using Dornenor.Player;

namespace Dornenor.EntityStorage {
    public sealed class PlayerPersistence : IDisposable {
        public Timestep LastPositionUpdate { get; private set; }
        public Timestep LastInventoryUpdate { get; private set; }
        public Timestep LastOtherUpdate { get; private set; }

        public PlayerPersistence() {
            // All three start at the default step, so each kind is saved on the first Update whose
            // step exceeds its interval.
            LastInventoryUpdate = default(Timestep);
            LastPositionUpdate = default(Timestep);
            LastOtherUpdate = default(Timestep);
        }

        private readonly List<Entity> _entities = new List<Entity>();

        public void SavePlayerData(Timestep step, Universe universe, EntityStorageKey dataType) {
            // The list is reused across calls and rebuilt each time, so it holds only the players
            // present at this call.
            _entities.Clear();
            foreach (KeyValuePair<EntityId, Entity> pair in universe.AllEntities()) {
                if (pair.Value.PlayerEntityLogic != null) _entities.Add(pair.Value);
            }

            foreach (Entity e in _entities) {
                // Skipped entities stamp nothing, so if every player is skipped the timestamps
                // stay where they were.
                if(e.PlayerEntityLogic.PreventPersistence) continue;
                switch (dataType) {
                    case EntityStorageKey.Position:
                        e.PlayerEntityLogic.PersistPlayerPosition();
                        LastPositionUpdate = step;
                        break;
                    case EntityStorageKey.Inventory:
                        e.PlayerEntityLogic.PersistPlayerInventory();
                        LastInventoryUpdate = step;
                        break;
                    case EntityStorageKey.OtherPlayerData:
                        e.PlayerEntityLogic.PersistOtherPlayerData();
                        LastOtherUpdate = step;
                        break;
                    case EntityStorageKey.All:
                        e.PlayerEntityLogic.PersistPlayerPosition();
                        e.PlayerEntityLogic.PersistPlayerInventory();
                        e.PlayerEntityLogic.PersistOtherPlayerData();
                        LastPositionUpdate = LastInventoryUpdate = LastOtherUpdate = step;
                        break;
                    default:
                        // Reached only when at least one persisting player exists; with none, an
                        // unknown key passes without error.
                        throw new Exception("Incorrect data key being sent to SavePlayerData");
                }
            }

            // With no players at all, every stamp still advances, so Update waits a full interval
            // before scanning again.
            if (_entities.Count == 0) {
                LastPositionUpdate = LastInventoryUpdate = LastOtherUpdate = step;
            }
        }

        public bool TryGetAndAssignPlayerData(string uid, string username, out Blob data) {
            data = ServerContext.EntityBlobDatabase.Get(uid, username);
            // A null result from the database means nothing is stored for this uid and username.
            return data != null;
        }

        public void SaveAllPlayerDataOnConnect(Entity entity) {
            var loaded = entity.PlayerEntityLogic;
            if (loaded == null || loaded.PreventPersistence) return;
            loaded.PersistPlayerPosition();
            loaded.PersistPlayerInventory();
            loaded.PersistOtherPlayerData();
        }

        public void SaveDisconnectingPlayer(Entity entity) {
            var loaded = entity.PlayerEntityLogic;
            if (loaded == null || loaded.PreventPersistence) return;
            loaded.PersistPlayerPosition();
            loaded.PersistPlayerInventory();
            loaded.PersistOtherPlayerData();
            // Removal uses the same uid and username pair that TryGetAndAssignPlayerData reads
            // with, and it happens after all three kinds are persisted.
            ServerContext.EntityBlobDatabase.Remove(loaded.Uid(), loaded.GetUsername());
        }

        public void Dispose() {}
    }
}
