/*
 * Spawns a villager by code with a named spawn script at a valid totem of the given type, without
 * a spawner. It jumps to the node when no such totem exists or the spawn fails. Verify checks the
 * argument count and the node, and looks up the villager, totem and script codes.
 */
using System.Collections.Generic;
using Plukit.Base;

namespace Dornenor.Behavior.Conversation.DialogueCommands {
	public class BranchSpawnVillagerAtTotemWithScriptFail : IDialogueCommandBuilder {
		public string Kind {
			get {
				return "branchSpawnVillagerAtTotemWithScriptFail";
			}
		}

		public IEnumerable<Timestep> Execute(string[] bits, IDialogueCommandsApi api) {
			var spawnerCode = bits[1];
			var totemCode = bits[2];
			var scriptCode = bits[3];
			var target = bits[4];
			Totem totem;

			if (api.Speaker.GetVillage().TryGetValidTotemOfType(totemCode, out totem)) {
				// The spawn data is a fresh blob with "code" set to the villager code and
				// "spawnScript" set to the script code, then handed to
				// TrySpawnVillagerWithoutSpawner.
				var blob = BlobAllocator.Blob(true);
				blob.SetString("code", spawnerCode);
				blob.SetString("spawnScript", scriptCode);
				if(!api.Speaker.GetVillage().TrySpawnVillagerWithoutSpawner(totem, blob)) {
					api.RestartDialog(target);
				}
			}
			else {
				api.RestartDialog(target);
			}
			yield break;
		}
		public void Verify(string[] bits, Yarn.Dialogue dialogue) {
			if (bits.Length < 5)
			{
				throw new System.Exception("Incorrect number of arguments for branchSpawnVillagerAtTotemWithScriptFail. Needs: villagerCode totemCode scriptCode targetNode");
			}
			var villagerCode = bits[1];
			var totemCode = bits[2];
			var scriptCode = bits[3];
			var targetNode = bits[4];
			// The villager and script lookups are skipped when their databases are null, while the
			// totem lookup always runs. All results are discarded.
			if (ServerContext.VillagerDefinitionDatabase != null) {
				ServerContext.VillagerDefinitionDatabase.Get(villagerCode);
			}
			GameContext.TotemDatabase.GetTotemConfiguration(totemCode);
			
			if (ServerContext.ScriptDatabase != null) {
				ServerContext.ScriptDatabase.Get(scriptCode);
			}

			if (!dialogue.NodeExists(targetNode)) {
				throw new System.Exception("Unable to find the dialogue node: " + targetNode);
			}
		}
	}
}
