/*
 * Tries to spawn a villager from a spawner code at a valid totem of a given type in the speaker's
 * village. It jumps to the node only when that fails.
 */
using System.Collections.Generic;
using Plukit.Base;

namespace Dornenor.Behavior.Conversation.DialogueCommands {
	public class BranchSpawnVillagerAtTotemFail : IDialogueCommandBuilder {
		public string Kind {
			get {
				return "branchSpawnVillagerAtTotemFail";
			}
		}

		public IEnumerable<Timestep> Execute(string[] bits, IDialogueCommandsApi api) {
			var spawnerCode = bits[1];
			var totemCode = bits[2];
			var target = bits[3];
			Totem totem;
			// The || short-circuits. With no valid totem the spawn is never tried and the branch
			// is taken; with a totem, only a failed spawn branches.
			if (!api.Speaker.GetVillage().TryGetValidTotemOfType(totemCode, out totem)
				|| !api.Speaker.GetVillage().TrySpawnVillagerAtTotem(totem, spawnerCode)) {
				api.RestartDialog(target);
			}
			yield break;
		}
		public void Verify(string[] bits, Yarn.Dialogue dialogue) {
			if (bits.Length < 4)
			{
				throw new System.Exception("Incorrect number of arguments for branchSpawnVillagerAtTotemFail. Needs: villagerSpawnerCode totemCode targetNode");
			}
			var spawnerCode = bits[1];
			// The spawner configuration lookup with MakeTile, and then the totem configuration
			// lookup, exercise both codes. Their results are discarded, so any report of a bad
			// code comes from these calls themselves.
			var ts = GameContext.TileDatabase.GetTileConfiguration(spawnerCode);
			ts.MakeTile();

			var totemCode = bits[2];
			GameContext.TotemDatabase.GetTotemConfiguration(totemCode);

			var targetNode = bits[3];
			if (!dialogue.NodeExists(targetNode)) {
				throw new System.Exception("Unable to find the dialogue node: " + targetNode);
			}
		}
	}
}
