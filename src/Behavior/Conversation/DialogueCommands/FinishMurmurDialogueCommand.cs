/*
 * Dialogue command "finishMurmur": marks the murmur dialogue named in bits[1] as completed in the
 * player's murmur collection, the same collection that branchIfMurmurCompleted queries. Verify
 * requires the murmur code and checks that it is defined in the dialogue database.
 */
using System;
using System.Collections.Generic;
using Plukit.Base;

namespace Dornenor.Behavior.Conversation.DialogueCommands {
	public class FinishMurmurDialogueCommand : IDialogueCommandBuilder {

		public string Kind { get { return "finishMurmur"; } }

		public IEnumerable<Timestep> Execute(string[] bits, IDialogueCommandsApi api) {
			api.PlayerEntity.PlayerEntityLogic.MurmurDialogueCollection.CompleteMurmurDialogue(bits[1]);
			yield break;
		}
		
		public void Verify(string[] bits, Yarn.Dialogue dialogue) {
			if (bits.Length < 2) {
				throw new Exception("Incorrect number of arguments for branchVillagerArrivalQuestComplete. Needs: murmurCode.");
			}
			
			MurmurSpecification spec;
			if (!GameContext.DialogueDatabase.TryGetMurmur(bits[1], out spec)) {
				throw new Exception("The murmur " + bits[1] + " does not exist.");
			}
		}
	}
}
