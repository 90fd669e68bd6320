/*
 * Toggles creative mode and marks the world as cheated. On a local game it flips the setting both
 * on the world facade and on the player. Elsewhere it changes only the target player's personal
 * setting.
 */
using Plukit.Base;
using Dornenor.Logic;
using Dornenor.Server;

namespace Dornenor.Commands {
    internal sealed class PlayerCreativeModeCommand : ICommandBuilder {

        public string Kind {
            get {
                return "creative";
            }
        }

        public string Usage {
            get {
                return "commands.creative.description";
            }
        }

        public bool Public {
            get {
                return false;
            }
        }

        public string Execute(string[] bits, Blob blob, ClientServerConnection connection, ICommandsApi api, out object[] responseParams) {
            var username = connection.Credentials.Username;
            // An optional second argument names another player; otherwise the caller is the
            // target.
            if (bits.Length >= 2) username = bits[1];

            var playerEntityId = api.FindPlayerEntityId(username);
            if (playerEntityId.IsNull()) {
                responseParams = new object[] { username };
                return "commands.noSuchPlayer";
            }

            Entity player;
            if (!api.TryGetEntity(playerEntityId, out player)) {
                responseParams = new object[0];
                return "commands.playerEntityNotFound";
            }

            var playerLogic = player.PlayerEntityLogic;
            if (playerLogic == null) {
                responseParams = new object[0];
                return "commands.notAPlayer";
            }

            // Cheated is set before either branch, so any successful use marks the world.
            api.Facade().SetCheated();

            // Locally, the new value is the inverse of CreativeModeEnabled and is written to both
            // the facade and the player.
            if (api.isLocal()) {
                var cm = !playerLogic.CreativeModeEnabled();
                api.Facade().SetCreativeMode(cm);
                playerLogic.SetCreativeMode(cm);
                responseParams = new object[] { cm ? "on" : "off" };
                return "commands.serverCreative.success";
            }

            // Toggles from the personal state by default. A third argument, parsed by Truthiness,
            // sets the personal state directly instead.
            var personal = !playerLogic.PersonalCreativeModeEnabled();
            if (bits.Length >= 3) personal = Truthiness.Parse(bits[2]);
            playerLogic.SetCreativeMode(personal);

            responseParams = new object[] { username, personal ? "on" : "off" };
            return "commands.creative.success";
        }
    }
}
