/*
 * Force-completes a named quest in the caller's journal, crediting it to a villager found by
 * display name or, failing that, by code, and then marks the world as cheated. The player lookup
 * runs before the argument check, so a missing player is reported even when arguments are short.
 */
using Plukit.Base;
using Dornenor.Behavior;
using Dornenor.Logic;
using Dornenor.Server;

namespace Dornenor.Commands {

    public class CompleteQuestCommand : ICommandBuilder {

        public string Kind => "completeQuest";
        public string Usage => "commands.completeQuest.description";
        public bool Public => false;

        public string Execute(string[] bits, Blob blob, ClientServerConnection connection, ICommandsApi api, out object[] responseParams) {
            var connectionEntityId = connection.ConnectionEntityId;
            if (connectionEntityId.IsNull()) {
                responseParams = new object[] { connection.Credentials.Username };
                return "commands.noSuchPlayer";
            }

            Entity entity;
            if (!api.TryGetEntity(connectionEntityId, out entity)) {
                responseParams = new object[0];
                return "commands.playerEntityNotFound";
            }

            if (bits.Length < 3) {
                responseParams = new object[0];
                return "commands.invalidArgs";
            }

            // The quest argument is the bare name; ".quest" is appended below, so "harvest"
            // becomes "harvest.quest".
            var questName = bits[1];
            var villagerName = bits[2];

            Villager villager;
            // The name lookup is tried first, so when one villager's name equals another
            // villager's code, the villager matched by name is chosen.
            if (!ServerContext.VillageDirector.Village.TryGetVillagerByName(villagerName, out villager)) {
                if (!ServerContext.VillageDirector.Village.TryGetVillagerByCode(villagerName, out villager)) {
                    responseParams = new object[0];
                    return "commands.villagerEntityNotFound";
                }
            }

            var journal = entity.PlayerEntityLogic.Journal;
            journal.ForceCompleteQuest(questName+".quest", villager, api.Facade());

            api.Facade().SetCheated();
            responseParams = new object[0];
            return "commands.completeQuest.success";
        }

    }
}
