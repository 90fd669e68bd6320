/*
 * Teleports a villager, found by display name only, to the caller's current physics position, and
 * marks the world as cheated.
 */
using Plukit.Base;
using Dornenor.Behavior;
using Dornenor.Logic;
using Dornenor.Player;
using Dornenor.Items;
using Dornenor.Server;
namespace Dornenor.Commands {
	internal sealed class TPVillagerHere : ICommandBuilder  {

		public string Kind => "tpvillagerhere";
		public string Usage => "commands.tpvillagerhere.description";
		public bool Public => false;

		public string Execute(string[] bits, Blob blob, ClientServerConnection connection, ICommandsApi api, out object[] responseParams) {
            responseParams = new object[0];
			if (bits.Length < 2) {
				return "commands.invalidArgs";
			}

            // Cheating is recorded before any lookup, so the flag is set even when the villager or
            // the caller cannot be found.
            api.Facade().SetCheated();
            Villager villager;
            var targetVillager = bits[1];
            if (ServerContext.VillageDirector.Village.TryGetVillagerByName(targetVillager, out villager))
            {
                // The caller is resolved only after the villager is found, so an unknown villager
                // name is reported ahead of a missing player.
                var connectionEntityId = connection.ConnectionEntityId;
                if (connectionEntityId.IsNull())
                {
                    responseParams = new object[] { connection.Credentials.Username };
                    return "commands.noSuchPlayer";
                }

                Entity entity;
                if (!api.TryGetEntity(connectionEntityId, out entity))
                {
                    responseParams = new object[0];
                    return "commands.playerEntityNotFound";
                }

                // Only the caller's physics position is passed to the teleport.
                villager.Teleport(entity.Physics.Position);

                return "commands.tpvillagerhere.success";
            }
            else
            {
                return "commands.novillagerbyname";
            }
        }

    }
}
