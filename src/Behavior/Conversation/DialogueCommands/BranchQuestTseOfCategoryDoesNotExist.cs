/*
 * Dialogue command "branchQuestTseOfCategoryDoesNotExist": asks whether the speaker's village
 * quest entities hold TSEs of the category in bits[1], and restarts the dialogue at bits[2] when
 * they do not. The required count is fixed at 1, which makes this the inverse of
 * branchQuestTseOfCategoryExists with an entryCount of 1.
 */
using System;
using System.Collections.Generic;
using Plukit.Base;

namespace Dornenor.Behavior.Conversation.DialogueCommands {
	public class BranchQuestTseOfCategoryDoesNotExist : IDialogueCommandBuilder {

		public string Kind { get { return "branchQuestTseOfCategoryDoesNotExist"; } }

		public IEnumerable<Timestep> Execute(string[] bits, IDialogueCommandsApi api) {
			var target = bits[2];
			// The count is fixed rather than read from the script, so the script supplies only the
			// category and the node.
			int count = 1;
			string entityCategory = bits[1];
			var questItemsArePresent =
				api.Speaker.GetVillage().QuestEntitiesHasTSEsOfCategory(entityCategory, count);
			if (!questItemsArePresent) {
				api.RestartDialog(target);
			}
			yield break;
		}
		
		public void Verify(string[] bits, Yarn.Dialogue dialogue) {
			if (bits.Length < 3) {
				throw new Exception("Incorrect number of arguments for branchQuestTseOfCategoryDoesNotExist. Needs: category, targetNode");
			}
			
			string target = bits[2];
			if (!dialogue.NodeExists(target)) {
				throw new Exception("Unable to find the dialogue node: " +target);
			}
		}
	}
}
