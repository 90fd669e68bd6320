/*
 * Looks up the boolean village global named by bits[1] and writes its value, or a not-found line,
 * to the server console. Neither outcome is sent back in responseParams.
 */
using System;
using Plukit.Base;
using Dornenor.Logic;
using Dornenor.Server;

namespace Dornenor.Commands
{
    internal sealed class GetGlobalCommand : ICommandBuilder
    {
        public string Kind
        {
            get
            {
                return "getGlobal";
            }
        }

        public string Usage
        {
            get
            {
                return "commands.deactivateMurmur.description";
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
            if (bits.Length < 2)
                return "commands.invalidArgs";
            // globalValue is passed as the out argument of TryGetValue and is printed only when
            // the lookup succeeds.
            var globalValue = true;
            // The console is the only output, and a missing key still ends with commands.success
            // once an argument is present.
            if (ServerContext.VillageDirector.Village.Globals.TryGetValue(bits[1], out globalValue))
                Console.WriteLine(bits[1] + " is " + globalValue);
            else
                Console.WriteLine("Did not find value: " + bits[1]);
            return "commands.success";
        }
    }
}
