/*
 * Dialogue command "loadQuestTseOfCategoryExists": runs the same village quest-entity check as
 * branchQuestTseOfCategoryExists, but stores the boolean result in the dialogue variable named by
 * bits[3] instead of branching. Verify requires four entries, an int count in bits[2] and a
 * variable name starting with $.
 */
using System;
using System.Collections.Generic;
using Plukit.Base;

namespace Dornenor.Behavior.Conversation.DialogueCommands {
	public class LoadVillageHasQuestTSEOfCategory : IDialogueCommandBuilder {

		public string Kind { get { return "loadQuestTseOfCategoryExists"; } }

		public IEnumerable<Timestep> Execute(string[] bits, IDialogueCommandsApi api) {
			int count = int.Parse(bits[2]);
			string entityCategory = bits[1];
			var hasQuestEntityInTotems = api.Speaker.GetVillage().QuestEntitiesHasTSEsOfCategory(entityCategory, count);

			// The bool is wrapped in a Yarn.Value so that script conditions can read it; for
			// example, with bits[3] set to $hasItems, a later line can test $hasItems.
			api.SetDialogueVariable(bits[3], new Yarn.Value(hasQuestEntityInTotems), true);
			yield break;
		}
		
		public void Verify(string[] bits, Yarn.Dialogue dialogue) {
			if (bits.Length < 4) {
				throw new Exception("Incorrect number of arguments for branchQuestTseOfCategoryExists. Needs: category, entryCount, variable");
			}

			int count;
			if (!int.TryParse(bits[2], out count)) {
				throw new Exception("Could not parse int from entryCount: " + bits[2]);
			}

			if (!bits[3].StartsWith("$")) {
				throw new Exception("The third argument must be a variable. (Must Start with $) Was: " + bits[3]);
			}
			
		}
	}
}
