/*
 * Disconnects a named player through api.KickPlayer, unless that player holds the admin right.
 */
using Plukit.Base;
using Dornenor.Logic;
using Dornenor.Server;

namespace Dornenor.Commands {
    internal sealed class KickUserCommand : ICommandBuilder {

        public string Kind {
            get {
                return "kick";
            }
        }

        public string Usage {
            get {
                return "commands.kick.description";
            }
        }

        public bool Public {
            get {
                return false;
            }
        }

        public string Execute(string[] bits, Blob blob, ClientServerConnection connection, ICommandsApi api, out object[] responseParams) {
            responseParams = new object[0];

            if (bits.Length < 2) {
                return "commands.invalidArgs";
            }

            var un = bits[1];
            var playerEntityId = api.FindPlayerEntityId(un);

            // Every failure case returns the same failure key with the typed name: unknown name,
            // missing entity, or admin target. The reply therefore doesn't reveal which case
            // occurred.
            if (playerEntityId.IsNull()) {
                responseParams = new object[] { un };
                return "commands.kick.failure";
            }

            Entity entity;

            if (!api.TryGetEntity(playerEntityId, out entity)) {
                responseParams = new object[] { un };
                return "commands.kick.failure";
            }

            var uid = entity.PlayerEntityLogic.Uid();
            var name = entity.PlayerEntityLogic.GetUsername();

            // The admin check uses the target entity's own username and uid, not the name typed in
            // the command.
            if (ServerContext.RightsManager.HasRight(name, uid, "admin")) {
                responseParams = new object[] { un };
                return "commands.kick.failure";
            }

            api.KickPlayer(uid);
            responseParams = new object[] { un };
            return "commands.kick.success";
        }
    }
}
