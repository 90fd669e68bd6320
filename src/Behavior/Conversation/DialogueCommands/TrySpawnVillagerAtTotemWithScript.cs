/*
 * Spawns a villager without a spawner at a valid totem of type bits[2], using a blob with "code"
 * from bits[1] and "spawnScript" from bits[3]. There is no target node, and the outcome is
 * ignored.
 */
using System.Collections.Generic;
using Plukit.Base;

namespace Dornenor.Behavior.Conversation.DialogueCommands {
	public class TrySpawnVillagerAtTotemWithScript : IDialogueCommandBuilder {
		public string Kind {
			get {
				return "trySpawnVillagerAtTotemWithScript";
			}
		}

		public IEnumerable<Timestep> Execute(string[] bits, IDialogueCommandsApi api) {
			Totem totem;
			if (api.Speaker.GetVillage().TryGetValidTotemOfType(bits[2], out totem)) {
				var blob = BlobAllocator.Blob(true);
				blob.SetString("code", bits[1]);
				blob.SetString("spawnScript", bits[3]);
				// The return value is discarded, so a failed spawn is silent to the dialogue;
				// branchTrySpawnVillagerAtTotemWithScript branches on it instead.
				api.Speaker.GetVillage().TrySpawnVillagerWithoutSpawner(totem, blob);
			}
			yield break;
		}
		public void Verify(string[] bits, Yarn.Dialogue dialogue) {
			if (bits.Length < 4)
			{
				throw new System.Exception("Incorrect number of arguments for trySpawnVillagerAtTotem. Needs: villagerCode totemCode scriptCode");
			}
			var villagerCode = bits[1];
			// Villager and script codes are looked up only when their databases exist, while the
			// totem lookup runs regardless. All results are discarded.
			if (ServerContext.VillagerDefinitionDatabase != null) {
				ServerContext.VillagerDefinitionDatabase.Get(villagerCode);
			}

			var totemCode = bits[2];
			GameContext.TotemDatabase.GetTotemConfiguration(totemCode);

			var scriptCode = bits[3];
			if (ServerContext.ScriptDatabase != null) {
				ServerContext.ScriptDatabase.Get(scriptCode);
			}
		}
	}
}
