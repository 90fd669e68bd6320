/*
 * Drives periodic saving of player data. Update compares the step with the last save time of each
 * data kind in PlayerPersistence, and saves position, inventory and other data each on its own
 * interval. Dispose and SaveAndFlushAllData save every kind at once, and SaveAndFlushAllData also
 * flushes the entity blob database.
 */
using System;
using Plukit.Base;
using Dornenor.Logic;
using Dornenor.Network;
using Dornenor.Player;

namespace Dornenor.EntityStorage {
    public sealed class EntityPersistenceManager : IDisposable {
        private readonly Universe _universe;
        public readonly PlayerPersistence PlayerPersistance = new PlayerPersistence();
        
        private readonly float _shortIntervalSeconds = 1f;
        private readonly float _mediumIntervalSeconds = 60f;
        private readonly float _longIntervalSeconds = 60f * 20f;

        public EntityPersistenceManager(Universe universe) {
            _universe = universe;
        }

        public void Dispose() {
            Console.WriteLine("Saving all player data.");
            PlayerPersistance.SavePlayerData(default(Timestep), _universe, EntityStorageKey.All);
            PlayerPersistance.Dispose();
        }

        public void SaveAndFlushAllData() {
            PlayerPersistance.SavePlayerData(default(Timestep), _universe, EntityStorageKey.All);
            ServerContext.EntityBlobDatabase.Flush();
        }
        public void Update(Timestep step) {
            // Each interval is multiplied by 1,000,000 before it is compared with the step
            // difference: position 1 gives 1,000,000, inventory 60 gives 60,000,000 and other data
            // 1,200 gives 1,200,000,000. A difference exactly equal to the threshold does not
            // trigger a save.
            if(step - PlayerPersistance.LastPositionUpdate > _shortIntervalSeconds * 1000000f) {
                PlayerPersistance.SavePlayerData(step, _universe, EntityStorageKey.Position);
            }
            if (step - PlayerPersistance.LastInventoryUpdate > _mediumIntervalSeconds * 1000000f) {
                PlayerPersistance.SavePlayerData(step, _universe, EntityStorageKey.Inventory);
            }
            if (step - PlayerPersistance.LastOtherUpdate > _longIntervalSeconds * 1000000f) {
                PlayerPersistance.SavePlayerData(step, _universe, EntityStorageKey.OtherPlayerData);
            }
        }
    }
}
