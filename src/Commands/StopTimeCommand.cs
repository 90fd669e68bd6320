/*
 * Toggles whether world time runs: it resumes time if it is stopped and stops it otherwise, then
 * returns a key saying which happened.
 */
using Plukit.Base;
using Dornenor.Server;

namespace Dornenor.Commands {
    internal sealed class StopTimeCommand : ICommandBuilder {

        public string Kind {
            get {
                return "stopTime";
            }
        }

        public string Usage {
            get {
                return "commands.stopTime.description";
            }
        }

        public bool Public {
            get {
                return false;
            }
        }

        public string Execute(string[] bits, Blob blob, ClientServerConnection connection, ICommandsApi api, out object[] responseParams) {
            responseParams = new object[0];

            var facade = api.Facade();

            // The state is read from the facade on each call, so repeated calls alternate between
            // stopping and resuming.
            if (facade.IsTimeStopped()) {
                facade.ResumeTime();
                return "commands.stopTime.resume";
            }

            facade.StopTime(false);
            return "commands.stopTime.stop";
        }
    }
}
