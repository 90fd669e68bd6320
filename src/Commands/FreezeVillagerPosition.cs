/*
 * Toggles whether a villager, found by display name only, is frozen in place.
 */
using Plukit.Base;
using Dornenor.Behavior;
using Dornenor.Player;
using Dornenor.Items;
using Dornenor.Server;
namespace Dornenor.Commands {
	internal sealed class FreezeVillagerPosition : ICommandBuilder  {

		public string Kind => "togglefreezevillagerposition";
		public string Usage => "commands.togglefreezevillagerposition.description";
		public bool Public => false;

		public string Execute(string[] bits, Blob blob, ClientServerConnection connection, ICommandsApi api, out object[] responseParams) {
            responseParams = new object[0];
			if (bits.Length < 2) {
				return "commands.invalidArgs";
			}

            // The world is marked cheated before the lookup, so even an unknown villager name
            // counts as cheating.
            api.Facade().SetCheated();
            Villager villager;
            var targetVillager = bits[1];
            if (ServerContext.VillageDirector.Village.TryGetVillagerByName(targetVillager, out villager))
            {
                // Each run flips the frozen state, so running the command twice leaves the
                // villager as it was.
                villager.EntityLogic.ToggleFrozen();

                return "commands.togglefreezevillagerposition.success";
            }
            else
            {
                return "commands.novillagerbyname";
            }
        }

    }
}
