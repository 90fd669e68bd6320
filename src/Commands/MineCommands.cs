using Plukit.Base;
using Dornenor.Logic;
using Dornenor.Server;

namespace Dornenor.Commands
{
    /// <summary>
    /// Admin command that asks the village to spawn a mine tile by code.
    /// </summary>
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
        /// bits[1] is read without a length check. The world is marked cheated even if the spawn
        /// attempt fails.
        /// </summary>
        public string Execute(string[] bits, Blob blob, ClientServerConnection connection, ICommandsApi api, out object[] responseParams)
        {
            ServerContext.VillageDirector.Village.TrySpawnTileInMine(bits[1]);
            api.Facade().SetCheated();
            responseParams = new object[0];
            return "commands.success";
        }
    }
}
