/*
 * Toggles the shared debug graphics overlay and clears whatever it has drawn; only callers holding
 * the admin right can run it.
 */
using Plukit.Base;
using Dornenor.Server;

namespace Dornenor.Commands {

    internal sealed class DebugGraphicsCommand : ICommandBuilder {

        public string Kind => "debugGraphics";
        public string Usage => "commands.debugGraphics.description";
        public bool Public => true;

        public string Execute(string[] bits, Blob blob, ClientServerConnection connection, ICommandsApi api, out object[] responseParams) {
            // The command is marked public, so this check on the caller's username and uid is what
            // limits it to admins.
            if (!(ServerContext.RightsManager.HasRight(connection.Credentials.Username, connection.Credentials.Uid, "admin"))) {
                responseParams = new object[] { connection.Credentials.Username };
                return "commands.noRights";
            }

            GameContext.DebugGraphics.Enabled = !GameContext.DebugGraphics.Enabled;
            GameContext.DebugGraphics.Clear();

            responseParams = new object[0];
            return "commands.debugGraphics.success";
        }

    }

}
