/*
 * Dialogue command "setPlayerRoomie": has the speaking villager record the current player's logic
 * as its roomie. It takes no arguments, so Verify has nothing to check.
 */
using System.Collections.Generic;
using Plukit.Base;

namespace Dornenor.Behavior.Conversation.DialogueCommands {
	public class SetPlayerRoomie : IDialogueCommandBuilder {

		public string Kind { get { return "setPlayerRoomie"; } }

		public IEnumerable<Timestep> Execute(string[] bits, IDialogueCommandsApi api) {
			var player = api.PlayerEntity;
			api.Speaker.SetRoomie(player.PlayerEntityLogic);
			
			yield break;
		}
		
		public void Verify(string[] bits, Yarn.Dialogue dialogue) {
			// Nothing to verify.
		}
	}
}
