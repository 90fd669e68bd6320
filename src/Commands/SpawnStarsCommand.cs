/*
 * Spawns star bits into the world a given number of times, once by default, reusing one item
 * chosen up front, and marks the world as cheated.
 */
using Plukit.Base;
using Dornenor.Logic;
using Dornenor.Items;
using Dornenor.LivingWorld;
using Dornenor.Server;
namespace Dornenor.Commands {
    internal class SpawnStarsCommand : ICommandBuilder {

        public string Kind { get { return "spawnStars"; } }
        public string Usage { get { return "commands.spawnStars.description"; } }
        public bool Public { get { return false; } }

        public string Execute(string[] bits, Blob blob, ClientServerConnection connection, ICommandsApi api, out object[] responseParams) {
            responseParams = new object[0];
            if (bits.Length < 1) {
                return "commands.invalidArgs";
            }

            int dropCount = 1;

            if (bits.Length > 1) {
                // A non-numeric count and a count below one are both rejected, so "spawnStars 0"
                // gives invalidNumber.
                if (!int.TryParse(bits[1], out dropCount))
                    return "commands.spawnStars.invalidNumber";
            }
            if (dropCount < 1) {
                return "commands.spawnStars.invalidNumber";
            }

            Item item;
            // The item is picked once before the loop, so every spawn from one command uses the
            // same item. If none can be picked, nothing spawns and the world is not marked
            // cheated.
            if (!StarBitsManager.TrySpawnStarBitsItem(out item))
                return "commands.spawnStars.failed";

            for (var i = 0; i < dropCount; i++)
                StarBitsManager.SpawnStarBits(api.Facade(), item);

            api.Facade().SetCheated();
            return "commands.spawnStars.success";
        }

    }
}
