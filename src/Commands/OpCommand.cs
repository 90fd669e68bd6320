/*
 * Grants or removes operator status for a named player. Any use requires the admin right, and
 * demotion also requires the owner right.
 */
using Plukit.Base;
using Dornenor.Logic;
using Dornenor.Player;
using Dornenor.Server;

namespace Dornenor.Commands {
    internal sealed class OpCommand : ICommandBuilder {

        public string Kind {
            get {
                return "op";
            }
        }

        public string Usage {
            get {
                return "commands.op.description";
            }
        }

        public bool Public {
            get {
                return false;
            }
        }

        public string Execute(string[] bits, Blob blob, ClientServerConnection connection, ICommandsApi api, out object[] responseParams) {
            if (bits.Length < 2) {
                responseParams = new object[0];
                return "commands.invalidArgs";
            }

            // The rights are read from the calling connection's credentials, not from the target.
            if (!ServerContext.RightsManager.HasRight(connection.Credentials.Username,
                connection.Credentials.Uid, "admin")) {
                responseParams = new object[] { connection.Credentials.Username };
                return "commands.noRights";
            }

            var username = bits[1];
            responseParams = new object[] { username };

            var uid = "";
            var playerEntityId = api.FindPlayerEntityId(username);

            PlayerEntityLogic playerEntityLogic = null;

            // If the entity can't be fetched, uid stays empty and playerEntityLogic stays null,
            // and the promote or demote call below still goes ahead with them.
            if (!playerEntityId.IsNull()) {
                Entity entity;
                if (api.TryGetEntity(playerEntityId, out entity)) {
                    playerEntityLogic = entity.PlayerEntityLogic;
                    uid = playerEntityLogic.Uid();
                }
            } else  {
                return "commands.op.userNotFound";
            }

            // A third argument must be demote, either bare or wrapped in double quotes; anything
            // else returns the demote usage key. Example: op name demote and op name "demote" both
            // demote.
            if (bits.Length > 2) {
                if (bits[2] != "demote" && bits[2] != "\"demote\"") {
                    return "commands.op.demote";
                }

                if (!ServerContext.RightsManager.HasRight(connection.Credentials.Username, connection.Credentials.Uid, "owner")) return "commands.noRights";

                if (ServerContext.RightsManager.DemoteUser(username, uid, playerEntityLogic)) {
                    return "commands.op.success.demoted";
                }
            } else if (ServerContext.RightsManager.PromoteUser(username, uid, playerEntityLogic)) {
                return "commands.op.success";
            }

            // Reached when DemoteUser or PromoteUser returns false.
            return "commands.op.failure";
        }
    }
}
