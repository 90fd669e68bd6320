/*
 * Spawns a villager without a spawner at a valid totem of type bits[2], using code bits[1] and
 * script bits[3]. Dialogue jumps to bits[4] unless the spawn succeeded. Verify checks the count
 * and node and looks up the villager, totem and script codes.
 */
using System.Collections.Generic;
using Plukit.Base;

namespace Dornenor.Behavior.Conversation.DialogueCommands {
	public class BranchTrySpawnVillagerAtTotemWithScript : IDialogueCommandBuilder {
		public string Kind {
			get {
				return "branchTrySpawnVillagerAtTotemWithScript";
			}
		}

		public IEnumerable<Timestep> Execute(string[] bits, IDialogueCommandsApi api) {
			// Starts false, so both a missing totem and a failed spawn fall through to the branch
			// below.
			var success = false;
			Totem totem;
			if (api.Speaker.GetVillage().TryGetValidTotemOfType(bits[2], out totem)) {
				// The blob carries "code" and "spawnScript", the two keys
				// TrySpawnVillagerWithoutSpawner receives here.
				var blob = BlobAllocator.Blob(true);
				blob.SetString("code", bits[1]);
				blob.SetString("spawnScript", bits[3]);
				if (api.Speaker.GetVillage().TrySpawnVillagerWithoutSpawner(totem, blob)) {
					success = true;
				}
			}
			if (!success) {
				api.RestartDialog(bits[4]);
			}
			yield break;
		}
		public void Verify(string[] bits, Yarn.Dialogue dialogue) {
			// Needs five entries, since Execute reads bits[1] through bits[4]; with only four,
			// bits[4] would be out of range.
			if (bits.Length < 5)
			{
				throw new System.Exception("Incorrect number of arguments for trySpawnVillagerAtTotem. Needs: villagerCode totemCode scriptCode targetNode");
			}
			var villagerCode = bits[1];
			if (ServerContext.VillagerDefinitionDatabase != null) {
				ServerContext.VillagerDefinitionDatabase.Get(villagerCode);
			}

			var totemCode = bits[2];
			GameContext.TotemDatabase.GetTotemConfiguration(totemCode);

			var scriptCode = bits[3];
			if (ServerContext.ScriptDatabase != null) {
				ServerContext.ScriptDatabase.Get(scriptCode);
			}

			var targetNode = bits[4];
			if (!dialogue.NodeExists(targetNode)) {
				throw new System.Exception("Unable to find the dialogue node: " + targetNode);
			}
		}
	}
}
