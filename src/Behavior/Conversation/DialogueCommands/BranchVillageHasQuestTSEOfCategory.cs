/*
 * Dialogue command "branchQuestTseOfCategoryExists": restarts the dialogue at bits[3] when the
 * speaker's village quest entities hold TSEs of category bits[1], using the count parsed from
 * bits[2]. Verify ensures there are four entries, that bits[2] parses as an int and that the node
 * exists.
 */
using System;
using System.Collections.Generic;
using Plukit.Base;

namespace Dornenor.Behavior.Conversation.DialogueCommands {
	public class BranchVillageHasQuestTSEOfCategory : IDialogueCommandBuilder {

		public string Kind { get { return "branchQuestTseOfCategoryExists"; } }

		public IEnumerable<Timestep> Execute(string[] bits, IDialogueCommandsApi api) {
			var target = bits[3];
			// int.Parse throws on text that is not an integer, so this step depends on Verify's
			// TryParse of the same string having passed. The category itself is not validated.
			int count = int.Parse(bits[2]);
			string entityCategory = bits[1];
			if (api.Speaker.GetVillage().QuestEntitiesHasTSEsOfCategory(entityCategory, count)) {
				api.RestartDialog(target);
			}
			yield break;
		}
		
		public void Verify(string[] bits, Yarn.Dialogue dialogue) {
			if (bits.Length < 4) {
				throw new Exception("Incorrect number of arguments for branchQuestTseOfCategoryExists. Needs: category, entryCount, targetNode");
			}

			int count;
			if (!int.TryParse(bits[2], out count)) {
				throw new Exception("Could not parse int from entryCount: " + bits[2]);
			}
			
			string target = bits[3];
			if (!dialogue.NodeExists(target)) {
				throw new Exception("Unable to find the dialogue node: " +target);
			}
		}
	}
}
