/*
 * Dialogue command "startMurmur": adds the murmur code in bits[1] to the player's murmur
 * collection, passing an optional force flag from bits[2] that defaults to false. Verify requires
 * the code, checks that the murmur is defined and checks that any flag parses as a bool.
 */
using System;
using System.Collections.Generic;
using Plukit.Base;

namespace Dornenor.Behavior.Conversation.DialogueCommands {
	public class StartMurmurDialogueCommand : IDialogueCommandBuilder {

		public string Kind { get { return "startMurmur"; } }

		public IEnumerable<Timestep> Execute(string[] bits, IDialogueCommandsApi api) {
			var forceStart = false;

			if (bits.Length > 2) {
				// Only the presence of bits[2] is checked here; its text must be a valid bool, as
				// Verify ensures.
				forceStart = bool.Parse(bits[2]);
			}

			api.PlayerEntity.PlayerEntityLogic.MurmurDialogueCollection.AddMurmurDialogue(bits[1], forceStart);
			yield break;
		}
		
		public void Verify(string[] bits, Yarn.Dialogue dialogue) {
			if (bits.Length < 2) {
				throw new Exception("Incorrect number of arguments for startMurmur. Needs: murmurCode, [opt]forceStartIfComplete.");
			}

			MurmurSpecification spec;
			if (!GameContext.DialogueDatabase.TryGetMurmur(bits[1], out spec)) {
				throw new Exception("The murmur " + bits[1] + " does not exist.");
			}

			bool start;
			// The flag is optional, so the parse is tested only when a third entry exists.
			if (bits.Length > 2 && !bool.TryParse(bits[2], out start)) {
				throw new Exception("Unable to parse the second argument as an bool. Was: " + bits[2]);
			}
		}
	}
}
