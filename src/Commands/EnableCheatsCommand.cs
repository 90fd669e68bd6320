/*
 * Lets a caller holding the admin or owner right promote themself through the rights manager. The
 * world is marked as cheated only when that promotion reports success.
 */
using Plukit.Base;
using Dornenor.Logic;
using Dornenor.Player;
using Dornenor.Server;

namespace Dornenor.Commands {
    internal sealed class EnableCheatsCommand : ICommandBuilder {

        public string Kind {
            get {
                return "enablecheats";
            }
        }

        public string Usage {
            get {
                return "commands.enablecheats.description";
            }
        }

        public bool Public {
            get {
                return true;
            }
        }

        public string Execute(string[] bits, Blob blob, ClientServerConnection connection, ICommandsApi api, out object[] responseParams) {
            // Either the admin right or the owner right is enough. A caller with neither gets
            // noRights, with their own username as the parameter.
            if (!ServerContext.RightsManager.HasRight(connection.Credentials.Username,
                connection.Credentials.Uid, "admin") &&
                !ServerContext.RightsManager.HasRight(connection.Credentials.Username,
                connection.Credentials.Uid, "owner")) {
                responseParams = new object[] { connection.Credentials.Username };
                return "commands.noRights";
            }

            var username = connection.Credentials.Username;

            var uid = "";
            var playerEntityId = api.FindPlayerEntityId(username);

            PlayerEntityLogic playerEntityLogic = null;

            // If the id is found but its entity can't be fetched, uid stays empty and
            // playerEntityLogic stays null, and PromoteUser below is still called with those
            // values.
            if (!playerEntityId.IsNull()) {
                Entity entity;
                if (api.TryGetEntity(playerEntityId, out entity)) {
                    playerEntityLogic = entity.PlayerEntityLogic;
                    uid = playerEntityLogic.Uid();
                }
            } else {
                responseParams = new object[] { username };
                return "commands.op.userNotFound";
            }

            responseParams = new object[0];
            // Only a true result from PromoteUser sets the cheated flag, so a refused promotion
            // leaves the world unmarked.
            var cheating = ServerContext.RightsManager.PromoteUser(username, uid, playerEntityLogic);

            if (cheating) {
                api.Facade().SetCheated();
            }

            return cheating ? "commands.enablecheats.success" : "commands.enablecheats.failure";
        }
    }
}
