/*
 * Debug command "mine" that asks the village to spawn the tile named by bits[1] in the mine, then
 * marks the world as cheated.
 */
using Plukit.Base;
using Dornenor.Logic;
using Dornenor.Server;

namespace Dornenor.Commands
{
    internal sealed class MineCommands : ICommandBuilder
    {
        public string Kind
        {
            get
            {
                return "mine";
            }
        }

        public string Usage
        {
            get
            {
                return "commands.changeNickname.description";
            }
        }

        public bool Public
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// The world is marked cheated even if the spawn attempt fails.
        /// </summary>
        public string Execute(string[] bits, Blob blob, ClientServerConnection connection, ICommandsApi api, out object[] responseParams)
        {
            responseParams = new object[0];
            // The tile name in bits[1] is the only input, and it is passed on without further
            // checks.
            if (bits.Length < 2)
                return "commands.invalidArgs";
            ServerContext.VillageDirector.Village.TrySpawnTileInMine(bits[1]);
            api.Facade().SetCheated();
            // The command reports commands.success whatever TrySpawnTileInMine did.
            return "commands.success";
        }
    }
}
