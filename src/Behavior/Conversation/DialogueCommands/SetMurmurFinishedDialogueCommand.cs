/*
 * Dialogue command "setMurmurFinishedDialogue": calls SetMerchantFinished on the player's murmur
 * collection with the murmur code in bits[1] and the speaker's entity id. Verify requires the code
 * and checks that the murmur is defined.
 */
using System;
using System.Collections.Generic;
using Plukit.Base;

namespace Dornenor.Behavior.Conversation.DialogueCommands {
	public class SetMurmurFinishedDialogueCommand : IDialogueCommandBuilder {

		public string Kind { get { return "setMurmurFinishedDialogue"; } }

		public IEnumerable<Timestep> Execute(string[] bits, IDialogueCommandsApi api) {
			// The speaker is identified here by its entity id, not by its name code.
			api.PlayerEntity.PlayerEntityLogic.MurmurDialogueCollection.SetMerchantFinished(bits[1], api.Speaker.Entity().Id);
			yield break;
		}
		
		public void Verify(string[] bits, Yarn.Dialogue dialogue) {
			if (bits.Length < 2) {
				throw new Exception("Incorrect number of arguments for setMurmurFinishedDialogue. Needs: murmurCode.");
			}
			
			MurmurSpecification spec;
			if (!GameContext.DialogueDatabase.TryGetMurmur(bits[1], out spec)) {
				throw new Exception("The murmur " + bits[1] + " does not exist.");
			}
		}
	}
}
