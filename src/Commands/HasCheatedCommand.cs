/*
 * Reports whether the world's cheated flag is on, the flag set by the other commands here through
 * SetCheated, by returning a true or false localisation key. The command is public, so any player
 * can ask.
 */
using Plukit.Base;
using Dornenor.Server;

namespace Dornenor.Commands {
    internal sealed class HasCheatedCommand : ICommandBuilder {

        public string Kind {
            get {
                return "hasCheated";
            }
        }

        public string Usage {
            get {
                return "commands.hasCheated.description";
            }
        }

        public bool Public {
            get {
                return true;
            }
        }

        public string Execute(string[] bits, Blob blob, ClientServerConnection connection, ICommandsApi api, out object[] responseParams) {
            responseParams = new object[0];
            return api.Facade().GetCheated() ? "commands.hasCheated.true" : "commands.hasCheated.false";
        }
    }
}
