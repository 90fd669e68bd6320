/*
 * Exposes the village's quest-giving villagers to the dialogue as numbered variables holding their
 * name codes, plus a count.
 */
using System.Collections.Generic;
using Plukit.Base;

namespace Dornenor.Behavior.Conversation.DialogueCommands {
	public class LoadVillageActiveQuestsInfoCommand : IDialogueCommandBuilder {
		public string Kind {
			get {
				return "loadVillageActiveQuestsInfo";
			}
		}

		public IEnumerable<Timestep> Execute(string[] bits, IDialogueCommandsApi api) {
			var villagerList = new List<Villager>();
			api.Speaker.GetVillage().GetVillagersWithQuests(villagerList);

			// Indices start at 0, so three villagers give $quest_giver_0 to $quest_giver_2 and a
			// $quest_count of 3.
			for(var i = 0; i < villagerList.Count; i++) {
				api.SetDialogueVariable("$quest_giver_" + i, new Yarn.Value(villagerList[i].NameCode), false);
			}

			api.SetDialogueVariable("$quest_count", new Yarn.Value(villagerList.Count), false);

			villagerList.Clear();
			yield break;
		}
		public void Verify(string[] bits, Yarn.Dialogue dialogue) { } 
	}
}
