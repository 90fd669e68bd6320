/*
 * Debug command that brings the calling player back from a magic teleport. The target comes from
 * the lastMagicX, lastMagicY and lastMagicZ action cookies, with the player's home or default
 * position as the fallback for each axis. After a successful teleport it requests a loading
 * screen, clears the teleport bounds and conditions, and sets IsOffMap to false.
 */
using Plukit.Base;
using Dornenor.Logic;
using Dornenor.Server;

namespace Dornenor.Commands
{
    internal class MagicTeleportReturnCommand : ICommandBuilder
    {
        public string Kind
        {
            get
            {
                return "magicTeleportReturn";
            }
        }

        public string Usage
        {
            get
            {
                return "commands.magicTeleportReturn.description";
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
            EntityId connectionEntityId = connection.ConnectionEntityId;
            if (connectionEntityId.IsNull())
            {
                responseParams = new object[1] { connection.Credentials.Username };
                return "commands.noSuchPlayer";
            }
            Entity entity;
            if (!api.TryGetEntity(connectionEntityId, out entity))
                return "commands.playerEntityNotFound";
            if (entity.PlayerEntityLogic == null)
                return "commands.playerEntityNotFound";
            var v = entity.PlayerEntityLogic.GetHomeOrDefault();
            // Each axis is read on its own, with the matching home coordinate passed as that
            // cookie's fallback, so the result can mix stored and home values.
            var vector = new Vector3D(entity.Logic.ActionFacade.GetActionCookie("lastMagicX", v.X), entity.Logic.ActionFacade.GetActionCookie("lastMagicY", v.Y), entity.Logic.ActionFacade.GetActionCookie("lastMagicZ", v.Z));
            // On a refused teleport the command returns at once, leaving IsOffMap, bounds and
            // conditions as they were.
            if (!entity.PlayerEntityLogic.UndockAndTeleport(vector))
                return "commands.teleport.distance";
            entity.PlayerEntityLogic.RequestLoadingScreen();
            entity.PlayerEntityLogic.ResetTeleportBounds();
            // These (false, false) conditions undo the template-specific flags that
            // MagicTeleportCommand sets.
            entity.PlayerEntityLogic.SetTeleportConditions(false, false);
            entity.PlayerEntityLogic.IsOffMap = false;
            return "commands.teleport.success";
        }
    }
}
