/*
 * Keeps the set of pet entity ids and persists it in petdata.bsdb, one child blob per pet keyed by
 * its id in invariant-culture text. The constructor reloads the ids when the stored version is 0,
 * which is also the default when no version is stored; RegisterPet never writes one. SpawnPetGifts
 * goes through all pets to delete homeless ones, place gifts and run midnight behaviour.
 * RegisterPet and RemovePet update the set and the store together.
 */
using System.Collections.Generic;
using System.Globalization;
using Plukit.Base;
using Dornenor.FarmAnimals.Pets;
using Dornenor.Logic;
using Dornenor.Notifications;
using Dornenor.TileStates;

namespace Dornenor.LivingWorld {
    internal sealed class PetManager {
        private readonly BlobBinding _persistenceBlob;
        private readonly HashSet<EntityId> _pets;

        public PetManager(Universe universe) {
            var fullPath = PathFacade.GetFullPath(PathFacade.Combine(GameContext.ContentLoader.LocalContentDirectory, "petdata.bsdb"));
            _persistenceBlob = ServerContext.BlobStorage.Fetch("petdata", fullPath);
            _pets = new HashSet<EntityId>();

            var blob = _persistenceBlob.Get();
            if(blob.GetLong("version", 0x00) == 0x00) {
                foreach(var entry in blob.KeyValueIteratable) {
                    if(entry.Value.Kind != BlobEntryKind.Blob) {
                        continue;
                    }
                    var v = entry.Value.Blob();
                    _pets.Add((EntityId)v.GetLong("id"));
                }
            }
        }

        /// <summary>
        /// A pet whose entity is not found is only logged. For a pet that is not an NPC pet, a
        /// missing totem removes the pet. Otherwise, when the home is a pet house, a gift may be
        /// placed, and midnight behaviour runs either way.
        /// </summary>
        public void SpawnPetGifts(Universe universe) {
            foreach(var entry in _pets) {
                Entity petEntity;
                universe.TryGetEntity(entry, out petEntity);
                if(petEntity == null) {
                    Logger.WriteLine("Pet: " + entry + " does not exist!");
                    continue;
                }
                var petLogic = petEntity.Logic as PetEntityLogic;
                if(petLogic?.Specification.NpcPet == false) {
                    Entity totem;
                    universe.TryGetEntity(petLogic.Totem, out totem);
                    if(totem == null) {
                        universe.RemovePet(petEntity.Id);
                        Logger.WriteLine(petLogic.DisplayName() + " has no home. Deleting");
                        continue;
                    }
                    PetHouseTileStateEntityLogic homeLogic = totem.DockTileStateEntityLogic as PetHouseTileStateEntityLogic;
                    if(homeLogic != null) {
                        // A gift is placed only when the reward site is empty, so unclaimed
                        // rewards are not stacked. FoundGift is called only when the pet has a
                        // treasure code.
                        if(homeLogic.GetSite("reward").IsEmpty()) {
                            var treasureCode = petLogic.GetPetTreasure();
                            if(!treasureCode.IsNullOrEmpty() && petLogic.FoundGift()) {
                                // Only the first item that the treasure spawns is placed.
                                var item = GameContext.TreasureDatabase.Spawn(treasureCode)[0];
                                homeLogic.GetSite("reward").AddToDock(null, item);
                                Entity playerEntity;
                                // The owner is notified only if their entity is found by GUID; the
                                // gift is placed either way.
                                if(universe.TryGetEntityByGUID(petLogic.Owner, out playerEntity)) {
                                    var notification = GameContext.NotificationDatabase.CreateNotificationFromCode("dornenor.notifications.PetGiftReceived", playerEntity.Step, NotificationParams.CreateFromString(petLogic.DisplayName()), false);
                                    playerEntity.PlayerEntityLogic.ShowNotification(notification);
                                }
                            }
                        }
                        petLogic.ForceMidnightBehaviour(universe);
                    }

                }
            }
            _persistenceBlob.Flush();
        }

        public void RegisterPet(EntityId pet) {
            var v = _persistenceBlob.Get().FetchBlob(pet.Id.ToString(CultureInfo.InvariantCulture));
            _pets.Add(pet);
            v.SetLong("id", pet.Id);
            _persistenceBlob.Flush();
        }

        /// <summary>
        /// Removes the id from the set and the store first, so the pet is forgotten even if its
        /// entity is already gone.
        /// </summary>
        public void RemovePet(EntityId pet, Universe universe) {
            _pets.Remove((EntityId)pet.Id);
            _persistenceBlob.Get().Delete(pet.Id.ToString(CultureInfo.InvariantCulture));
            _persistenceBlob.Flush();
            Entity petEntity;
            universe.TryGetEntity(pet, out petEntity);
            if(petEntity == null) {
                Logger.WriteLine("Pet: " + pet + " does not exist!");
                return;
            }
            universe.RemoveEntity(pet);
        }
    }
}
