/*
 * Adds an amount to the caller's reputation with a villager found by display name or code. It then
 * replies with the new reputation and its reputation level code, and marks the world as cheated.
 * The player is resolved before the arguments are checked.
 */
using Plukit.Base;
using Dornenor.Behavior;
using Dornenor.Logic;
using Dornenor.Server;

namespace Dornenor.Commands {

    public class UpdateReputationCommand : ICommandBuilder {

        public string Kind => "updateReputation";
        public string Usage => "commands.updateReputation.description";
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
            var targetVillagerName = bits[1];
            int amount;
            // A non-numeric amount becomes 0, so the command still succeeds and just reports the
            // current reputation and level.
            if (!int.TryParse(bits[2], out amount))
                amount = 0;
            Villager villager;
            // The display name is tried before the code, the same lookup order completeQuest uses.
            if (!ServerContext.VillageDirector.Village.TryGetVillagerByName(targetVillagerName, out villager)) {
                if (!ServerContext.VillageDirector.Village.TryGetVillagerByCode(targetVillagerName, out villager)) {
                    responseParams = new object[0];
                    return "commands.villagerEntityNotFound";
                }
            }
            // Reputation is keyed by the villager's name code, so a villager found by name and one
            // found by code update the same entry.
            entity.PlayerEntityLogic.UpdateReputation(villager.NameCode, amount);
            var newReputation = entity.PlayerEntityLogic.GetReputation(villager.NameCode);
            // The level is worked out from the total after the update, so a change that crosses a
            // level boundary reports the new level.
            var level = GameContext.ReputationDatabase.GetCurrentReputationLevel(newReputation);
            api.Facade().SetCheated();
            responseParams = new object[] { newReputation, level.Code };
            return "commands.updateReputation.success";
        }

    }

}
