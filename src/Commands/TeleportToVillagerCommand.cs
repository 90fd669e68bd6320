/*
 * Debug command that teleports the calling player to a random point near the villager named by
 * bits[1]. It resolves the player, looks the villager up in the village, offsets the villager's
 * feet location by a scaled random vector and calls Physics.Teleport.
 */
using Plukit.Base;
using Dornenor.Core;
using Dornenor.Logic;
using Dornenor.Server;

namespace Dornenor.Commands
{
    internal sealed class TeleportToVillagerCommand : ICommandBuilder
    {
        public string Kind
        {
            get
            {
                return "teleportToVillager";
            }
        }

        public string Usage
        {
            get
            {
                return "commands.teleport.description";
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
            var text = "";
            var connectionEntityId = connection.ConnectionEntityId;
            var username = connection.Credentials.Username;
            if (connectionEntityId.IsNull())
            {
                responseParams = new object[1] { username };
                return "commands.noSuchPlayer";
            }
            Entity entity;
            // The player is resolved before the argument count is checked, so a caller with no
            // entity gets noSuchPlayer or playerEntityNotFound first.
            if (!api.TryGetEntity(connectionEntityId, out entity))
                return "commands.playerEntityNotFound";
            Dornenor.Behavior.Villager villager;
            if (bits.Length < 2)
                return "commands.invalidArgs";
            if (ServerContext.VillageDirector.Village.TryGetVillagerByName(bits[1], out villager))
            {
                var feetLocation = villager.Entity().FeetLocation();
                // The sample from NextVector3DInSphere is scaled by 3 and its Y is then set to 1,
                // so the target lies one unit above the villager's feet with a random horizontal
                // offset.
                var vector = GameContext.RandomSource.NextVector3DInSphere() * 3.0;
                vector.Y = 1.0;
                // A teleport that Physics refuses returns commands.teleport.fail.
                if (!entity.Physics.Teleport(feetLocation + vector))
                    return "commands.teleport.fail";
            }
            responseParams = new object[1] { text };
            return "commands.teleport.distance";
        }
    }
}
