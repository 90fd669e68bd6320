/*
 * Switches time between stopped and running, and replies with resume or stop to show which way it
 * went. Unlike most cheat commands, it does not mark the world as cheated.
 */
using Plukit.Base;
using Dornenor.Server;

namespace Dornenor.Commands {
    internal sealed class ToggleTimePassingCommand : ICommandBuilder {

        public string Kind => "toggleTimePassing";
        public string Usage => "commands.toggleTimePassing.description";
        public bool Public => false;

        public string Execute(string[] bits, Blob blob, ClientServerConnection connection, ICommandsApi api, out object[] responseParams) {
            responseParams = new object[0];
            var universe = api.Facade();
            if (universe.IsTimeStopped()) {
                universe.ResumeTime();
                return "commands.toggleTimePassing.resume";
            }
            universe.StopTime(false);
            return "commands.toggleTimePassing.stop";
        }

    }
}
