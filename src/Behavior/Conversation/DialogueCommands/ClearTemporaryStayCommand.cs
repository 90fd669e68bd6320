/*
 * Calls ClearTemporaryStayRequest on the speaking villager for the current player; the command
 * takes no arguments.
 */
using System.Collections.Generic;
using Plukit.Base;

namespace Dornenor.Behavior.Conversation.DialogueCommands {
	public class ClearTemporaryStayCommand : IDialogueCommandBuilder {

		public string Kind { get { return "clearTemporaryStay"; } }

		public IEnumerable<Timestep> Execute(string[] bits, IDialogueCommandsApi api) {
			((Villager)api.Speaker).ClearTemporaryStayRequest(api.PlayerEntity.PlayerEntityLogic);
			// The speaker must be a Villager, or the cast throws when the command is enumerated.
			yield break;
		}

		public void Verify(string[] bits, Yarn.Dialogue dialogue) {
		}
	}
}
