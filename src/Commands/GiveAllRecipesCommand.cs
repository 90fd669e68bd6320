/*
 * Unlocks every recipe for a named player, or for the caller when no name is given, and marks the
 * world as cheated.
 */
using Plukit.Base;
using Dornenor.Logic;
using Dornenor.Server;

namespace Dornenor.Commands {
    internal sealed class GiveAllRecipesCommand : ICommandBuilder {

        public string Kind {
            get {
                return "giveallrecipes";
            }
        }

        public string Usage {
            get {
                return "commands.giveallrecipes.description";
            }
        }

        public bool Public {
            get {
                return false;
            }
        }

        public string Execute(string[] bits, Blob blob, ClientServerConnection connection, ICommandsApi api, out object[] responseParams) {
            EntityId entity;
            // With a name argument the target is found by username. Without one, the connection's
            // own entity id is used.
            if (bits.Length >= 2) {
                var username = bits[1];
                entity = api.FindPlayerEntityId(username);
                if (entity.IsNull()) {
                    responseParams = new object[] { username };
                    return "commands.noSuchPlayer";
                }
            } else {
                entity = connection.ConnectionEntityId;
            }

            Entity target;

            if (!api.TryGetEntity(entity, out target)) {
                responseParams = new object[0];
                return "commands.playerEntityNotFound";
            }

            // SetCheated runs only after the target entity has been fetched, so a missing player
            // leaves the flag untouched.
            api.Facade().SetCheated();
            target.PlayerEntityLogic.GiveAllRecipes();

            responseParams = new object[0];
            return "commands.giveallrecipes.success";
        }
    }
}
