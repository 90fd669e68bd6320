/*
 * Passes an empty string to SetForcedVIPmerchant on the speaker's village; setForcedVIPMerchant
 * passes the code from bits[1] instead. Takes no arguments.
 */
using System.Collections.Generic;
using Plukit.Base;

namespace Dornenor.Behavior.Conversation.DialogueCommands {
	public class ResetForcedVIPMerchantCommand : IDialogueCommandBuilder {

		public string Kind { get { return "resetForcedVIPMerchant"; } }

		public IEnumerable<Timestep> Execute(string[] bits, IDialogueCommandsApi api) {
			api.Speaker.GetVillage().SetForcedVIPmerchant("");
			yield break;
		}

		public void Verify(string[] bits, Yarn.Dialogue dialogue) {

		}
	}
}
