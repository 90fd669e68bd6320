/*
 * Reports whether a tile location holds a catchable gatherable, and returns any gathering blob
 * stored for that tile. With no arguments the location is the tile the caller is looking at;
 * otherwise it is parsed from the arguments. Both paths feed the same lookups in the gathering
 * database and the tile blob database.
 */
using Plukit.Base;
using Dornenor.Gatherables;
using Dornenor.Logic;
using Dornenor.Server;

namespace Dornenor.Commands {

    internal sealed class CatchableDetailsCommand : ICommandBuilder {

        public string Kind => "catchableDetails";
        public string Usage => "commands.catchableDetails.description";
        public bool Public => false;

        public string Execute(string[] bits, Blob blob, ClientServerConnection connection, ICommandsApi api, out object[] responseParams) {
            responseParams = new object[0];
            Vector3I location;
            // With no arguments the caller's own entity is found by username, and its current view
            // target supplies the location; the face normal is not used.
            if (bits.Length == 1) {
                var playerEntityId = api.FindPlayerEntityId(connection.Credentials.Username);
                if (playerEntityId.IsNull()) {
                    responseParams = new object[] { connection.Credentials.Username };
                    return "commands.noSuchPlayer";
                }
                Entity playerEntity;
                if (!api.TryGetEntity(playerEntityId, out playerEntity)) {
                    return "commands.playerEntityNotFound";
                }
                Vector3I normal;
                if (!playerEntity.Logic.ItemFacade.LookingAtTile(out location, out normal)) {
                    return "commands.catchableDetails.notFound";
                }
            } else {
                var location_str = "";
                try {
                    // A single argument is parsed as it stands; otherwise bits 1 to 3 are
                    // concatenated with no separator before parsing, and any later bits are
                    // ignored.
                    if (bits.Length == 2) {
                        location_str = bits[1];
                    } else {
                        var sb = new System.Text.StringBuilder();
                        for (var x = 1; x < 4 && x < bits.Length; x++) {
                            sb.Append(bits[x]);
                        }
                        location_str = sb.ToString();
                    }
                    location = Vector3I.Parse(location_str);
                } catch {
                    responseParams = new object[] { location_str };
                    return "commands.catchableDetails.failParse";
                }
            }

            var universe = api.Facade();
            var hasGatherable = GatheringDatabase.LocationHasCatchable(universe, location, ChunkFetchKind.PlayerAction, EntityId.NullEntityId);
            // Placeholder text is sent when the tile has no gathering blob, so the reply always
            // carries exactly one parameter.
            var metaString = "no details";
            Blob gatheringBlob;
            if (ServerContext.TileBlobDatabase.TryGet("gathering", location, out gatheringBlob)) {
                metaString = gatheringBlob.ToString();
            }
            responseParams = new object[] {
                metaString
            };
            return hasGatherable ? "commands.catchableDetails.success.true" : "commands.catchableDetails.success.false";
        }
    }

}
