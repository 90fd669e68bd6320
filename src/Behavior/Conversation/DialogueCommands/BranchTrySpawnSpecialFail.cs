/*
 * Spawns a special villager by code, preferring a valid airship landing. It jumps to the node when
 * the definition is unknown or the spawn fails. A villager with that code already in the village
 * ends the command with no branch.
 */
using System.Collections.Generic;
using Plukit.Base;

namespace Dornenor.Behavior.Conversation.DialogueCommands {
	public class BranchTrySpawnSpecialFail : IDialogueCommandBuilder {
		public string Kind {
			get {
				return "branchTrySpawnSpecialFail";
			}
		}

		public IEnumerable<Timestep> Execute(string[] bits, IDialogueCommandsApi api) {
			var villagerCode = bits[1];
			var target = bits[2];

			Totem airshipLanding;
			// The landing lookup runs first. Both the landing and the success flag go to
			// TrySpawnSpecial, so a missing landing is passed on as the flag instead of stopping
			// the attempt.
			var validAirshipLanding = api.Speaker.GetVillage().TryGetValidAirshipLanding(out airshipLanding);

			Villager villager;
			// An existing villager is not a failure: the dialogue stays put and does not jump to
			// the fail node.
			if (api.Speaker.GetVillage().TryGetVillagerByCode(villagerCode, out villager)) {
				yield break;
			}

			VillagerDefinition definition;
			// An unknown code short-circuits the ||, so TrySpawnSpecial runs only with a found
			// definition.
			if (!ServerContext.VillagerDefinitionDatabase.TryGet(villagerCode, out definition)
				|| !api.Speaker.GetVillage().TrySpawnSpecial(definition, airshipLanding, validAirshipLanding)) {
				api.RestartDialog(target);
			}
		}
		public void Verify(string[] bits, Yarn.Dialogue dialogue) {
			if (bits.Length < 3)
			{
				throw new System.Exception("Incorrect number of arguments for branchTrySpawnSpecialFail. Needs: villagerCode, targetNode.");
			}
			var villagerCode = bits[1];
			if (ServerContext.VillagerDefinitionDatabase != null) {
				ServerContext.VillagerDefinitionDatabase.Get(villagerCode);
			}

			var targetNode = bits[2];
			if (!dialogue.NodeExists(targetNode)) {
				throw new System.Exception("Unable to find the dialogue node: " + targetNode);
			}
		}
	}
}
