/*
 * Builds a Dykstra path grid around the caller's position, fetches its area blocking, processes it
 * and attaches it to the player for debug drawing, after enabling and clearing the shared debug
 * graphics. Any grid already stored on the player is disposed before it is replaced, so each
 * player keeps at most one debug grid.
 */
using Plukit.Base;
using Dornenor.Behavior;
using Dornenor.Logic;
using Dornenor.Server;
namespace Dornenor.Commands {

    internal sealed class DykstraCommand : ICommandBuilder {

        public string Kind => "dykstra";
        public string Usage => "commands.cameraCapture.description";
        public bool Public => false;

        public string Execute(string[] bits, Blob blob, ClientServerConnection connection, ICommandsApi api, out object[] responseParams) {
            var name = connection.Credentials.Username;
            var universe = api.Facade();
            var playerid = api.FindPlayerEntityId(name);

            Entity playerEntity;
            if (!api.TryGetEntity(playerid, out playerEntity)) {
                responseParams = new object[0];
                return "commands.playerEntityNotFound";
            }
            var pos = playerEntity.Physics.Position;

            // Start and end are the same grid cell: the caller's world position converted to grid
            // coordinates.
            var path = new DykstraGrid(DykstraGrid.WorldPositionToGridPosition(pos), DykstraGrid.WorldPositionToGridPosition(pos));
            path.FetchBlocking(universe);
            path.Process();
            GameContext.DebugGraphics.Enabled = true;
            GameContext.DebugGraphics.Clear();
            if (playerEntity.PlayerEntityLogic.DykstraDebugPathGrid != null) {
                playerEntity.PlayerEntityLogic.DykstraDebugPathGrid.Dispose();
            }
            playerEntity.PlayerEntityLogic.DykstraDebugPathGrid = path;

            responseParams = new object[0];
            return "commands.cameraCapture.success";
        }

    }

}
