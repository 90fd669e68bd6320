/*
 * Spawns a villager from a spawner code at a valid totem of the given type. When no totem fits or
 * the spawn fails, nothing happens and no branch is taken.
 */
using System.Collections.Generic;
using Plukit.Base;

namespace Dornenor.Behavior.Conversation.DialogueCommands {
	public class TrySpawnVillagerAtTotem : IDialogueCommandBuilder {
		public string Kind {
			get {
				return "trySpawnVillagerAtTotem";
			}
		}

		public IEnumerable<Timestep> Execute(string[] bits, IDialogueCommandsApi api) {
			Totem totem;
			if (api.Speaker.GetVillage().TryGetValidTotemOfType(bits[2], out totem))
				api.Speaker.GetVillage().TrySpawnVillagerAtTotem(totem, bits[1]);
			yield break;
		}
		public void Verify(string[] bits, Yarn.Dialogue dialogue) {
			if (bits.Length < 3)
			{
				throw new System.Exception("Incorrect number of arguments for trySpawnVillagerAtTotem. Needs: villagerSpawnerCode totemCode");
			}
			var spawnerCode = bits[1];
			// Verify exercises the spawner tile configuration and totem configuration lookups and
			// discards both results.
			var ts = GameContext.TileDatabase.GetTileConfiguration(spawnerCode);
			ts.MakeTile();

			var totemCode = bits[2];
			GameContext.TotemDatabase.GetTotemConfiguration(totemCode);
		}
	}
}
