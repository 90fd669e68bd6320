/*
 * Mutes a named player for a number of minutes through the rights manager. Only if that succeeds
 * is the player sent a message with the mute length.
 */
using Plukit.Base;
using Dornenor.Core;
using Dornenor.Logic;
using Dornenor.Server;

namespace Dornenor.Commands {
    internal sealed class MuteUserCommand : ICommandBuilder {

        public string Kind {
            get {
                return "mute";
            }
        }

        public string Usage {
            get {
                return "commands.mute.description";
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

            if (playerEntityId.IsNull()) {
                responseParams = new object[] { un };
                return "commands.noSuchPlayer";
            }

            Entity entity;

            if (!api.TryGetEntity(playerEntityId, out entity)) {
                return "commands.playerEntityNotFound";
            }

            // Defaults to Constants.MuteTimeMinutes. A third argument overrides it, and a
            // non-integer one aborts with invalidTime. Example: "mute name 30" passes 30.
            var mute = Constants.MuteTimeMinutes;

            if (bits.Length > 2) {
                int x;
                // int.TryParse accepts any integer here, including zero and negatives.
                if (!int.TryParse(bits[2], out x))
                    return "commands.mute.invalidTime";
                mute = x;
            }


            var uid = entity.PlayerEntityLogic.Uid();
            var name = entity.PlayerEntityLogic.GetUsername();

            // The current world step is passed along with the duration. The player is messaged
            // only when MuteUser returns true.
            if (!ServerContext.RightsManager.MuteUser(uid, name, api.Facade().Step, mute)) {
                responseParams = new object[] { un };
                return "commands.mute.failure";
            }
            api.MessagePlayer(uid, "server.notifyPlayerMuted", mute);

            responseParams = new object[] { un };
            return "commands.mute.success";
        }
    }
}
