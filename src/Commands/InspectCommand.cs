/*
 * Describes the tile the caller is looking at: its configuration code, its alt value, and any
 * tile-state entity logic found at that tile or at its anchor. The text is printed to the server
 * console and also returned as the message parameter.
 */
using Plukit.Base;
using Dornenor.Items;
using Dornenor.Logic;
using Dornenor.Player;
using Dornenor.Server;
using Dornenor.Tiles;
using Dornenor.TileStates;

namespace Dornenor.Commands {
    internal sealed class InspectCommand : ICommandBuilder {

        public string Kind {
            get {
                return "inspect";
            }
        }

        public string Usage {
            get {
                return "commands.inspect.description";
            }
        }

        public bool Public {
            get {
                return false;
            }
        }

        public string Execute(string[] bits, Blob blob, ClientServerConnection connection, ICommandsApi api, out object[] responseParams) {
            responseParams = new object[0];
            var entity = connection.ConnectionEntityId;
            Entity controlling;

            if (!api.TryGetEntity(entity, out controlling)) {
                return "commands.playerEntityNotFound";
            }

            var playerLogic = controlling.PlayerEntityLogic;

            Vector3I tCoord, normalCoord;

            if (!playerLogic.LookingAtTile(out tCoord, out normalCoord)) {
                return "commands.inspect.NotLookingAtTile";
            }

            Vector3I tileCoordinate;
            Tile tile;

            // Yields the found tile and its own coordinate in tileCoordinate. The later anchor and
            // state lookups use that coordinate rather than tCoord.
            if (!api.Facade().FindReadCompoundTileCore(tCoord, TileAccessFlags.None, ChunkFetchKind.PlayerAction,
                    EntityId.NullEntityId, out tileCoordinate, out tile)) {
                return "commands.inspect.TileNotLoaded";
            }

            Vector3I anchorVector3I;

            // Either failed lookup is reported as the tile not being loaded.
            if (!api.Facade().FindTileAnchor(tileCoordinate, TileAccessFlags.None, ChunkFetchKind.PlayerAction,
                    EntityId.NullEntityId, out anchorVector3I)) {
                return "commands.inspect.TileNotLoaded";
            }

            var info = "Tile:" + tile.Configuration.Code + " alt:" + tile.Alt();

            TileStateEntityLogic logic;
            // When state logic exists, appends its runtime type name and its entity blob.
            if (api.Facade().TryFetchTileStateEntityLogic(tileCoordinate, TileAccessFlags.None, ChunkFetchKind.PlayerAction,
                    EntityId.NullEntityId, out logic)) {
                info += " tsel:" + logic.GetType() + ":" + logic.Entity.Blob;
            }

            // The anchor's state logic is fetched only when the anchor differs from the tile, so
            // the same logic isn't listed twice.
            if (anchorVector3I != tileCoordinate) {
                if (api.Facade().TryFetchTileStateEntityLogic(anchorVector3I, TileAccessFlags.None,
                        ChunkFetchKind.PlayerAction,
                        EntityId.NullEntityId, out logic)) {
                    info += " anchor:" + logic.GetType() + ":" + logic.Entity.Blob;
                }
            }

            System.Console.WriteLine("DescribeItem: " + info);

            responseParams = new object[] { info };
            return "commands.inspect.success";
        }
    }
}
