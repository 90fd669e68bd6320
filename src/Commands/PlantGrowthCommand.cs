/*
 * Reports the plant type and the current growth stage of the tile the caller is looking at, and
 * marks the world as cheated.
 */
using Plukit.Base;
using Dornenor.Farming;
using Dornenor.Items;
using Dornenor.Logic;
using Dornenor.Server;
using Dornenor.Tiles;

namespace Dornenor.Commands {
    internal sealed class PlantGrowthCommand : ICommandBuilder {

        public string Kind {
            get {
                return "plantgrowth";
            }
        }

        public string Usage {
            get {
                return "commands.plantGrowth.description";
            }
        }

        public bool Public {
            get {
                return false;
            }
        }

        public string Execute(string[] bits, Blob blob, ClientServerConnection connection, ICommandsApi api, out object[] responseParams) {
            responseParams = new object[0];

            // The caller is found through their username rather than through the connection's
            // entity id.
            var username = connection.Credentials.Username;
            var playerEntityId = api.FindPlayerEntityId(username);
            if (playerEntityId.IsNull()) {
                responseParams = new object[] { username };
                return "commands.noSuchPlayer";
            }

            Entity entity;
            if (!api.TryGetEntity(playerEntityId, out entity)) return "commands.playerEntityNotFound";

            Vector3I tCoord, normalCoord;
            if (!entity.Logic.ItemFacade.LookingAtTile(out tCoord, out normalCoord)) return "commands.plantGrowth.noPlant";

            Tile tile;
            // tCoord is overwritten with the coordinate that FindReadCompoundTileCore returns for
            // the found tile.
            if (!api.Facade().FindReadCompoundTileCore(tCoord, TileAccessFlags.None, ChunkFetchKind.PlayerAction, EntityId.NullEntityId, out tCoord, out tile)) return "commands.plantGrowth.noPlant";

            PlantConfiguration pc;
            // Any exception from the plant lookup is treated as there being no plant on that tile.
            try {
                pc = GameContext.PlantDatabase.GetByTile(tile.Configuration);
            } catch {
                return "commands.plantGrowth.noPlant";
            }

            // The cheated flag is set only once a plant has been found; every earlier return
            // leaves it unchanged.
            api.Facade().SetCheated();
            // The growth stage is derived from the tile itself and returned by its code, next to
            // the plant code.
            responseParams = new object[] { pc.Code, pc.GetGrowthStage(tile).Code };
            return "commands.plantGrowth.success";
        }
    }
}
