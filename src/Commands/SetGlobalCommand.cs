/*
 * Debug command that sets the village's boolean global named by bits[1] to the value in bits[2]
 * and marks the world as cheated. GetGlobalCommand prints these globals.
 */
using Plukit.Base;
using Dornenor.Logic;
using Dornenor.Server;

namespace Dornenor.Commands
{
    internal sealed class SetGlobalCommand : ICommandBuilder
    {
        public string Kind
        {
            get
            {
                return "setGlobal";
            }
        }

        public string Usage
        {
            get
            {
                return "commands.activateMurmur.description";
            }
        }

        public bool Public
        {
            get
            {
                return false;
            }
        }

        public string Execute(string[] bits, Blob blob, ClientServerConnection connection, ICommandsApi api, out object[] responseParams)
        {
            responseParams = new object[0];
            // The global's name and its value are both required.
            if (bits.Length < 3)
                return "commands.invalidArgs";
            bool result;
            // bool.TryParse accepts only true or false in any letter case, so values such as "1"
            // are rejected with invalidArgs.
            if (!bool.TryParse(bits[2], out result))
                return "commands.invalidArgs";
            // SetCheated runs only after the value has parsed, just before the global is written.
            api.Facade().SetCheated();
            var setGlobalCommand = ServerContext.VillageDirector.Village;
            setGlobalCommand.SetGlobalBool(bits[1], result);
            return "commands.success";
        }
    }
}
