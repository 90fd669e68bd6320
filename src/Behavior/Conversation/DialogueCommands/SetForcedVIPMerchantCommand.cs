/*
 * Sets the forced VIP merchant of the speaker's village to the code in bits[1].
 */
using System;
using System.Collections.Generic;
using Plukit.Base;

namespace Dornenor.Behavior.Conversation.DialogueCommands {

	public class SetForcedVIPMerchantCommand : IDialogueCommandBuilder {

		public string Kind { get { return "setForcedVIPMerchant"; } }

		public IEnumerable<Timestep> Execute(string[] bits, IDialogueCommandsApi api) {
			api.Speaker.GetVillage().SetForcedVIPmerchant(bits[1]);
			yield break;
		}

		public void Verify(string[] bits, Yarn.Dialogue dialogue) {
			// Only the presence of the code is checked; it is not looked up anywhere.
			if(bits.Length < 2) {
				throw new Exception("Incorrect number of arguments for setForcedVIPMerchant. Needs: merchantcode");
			}
		}
	}
}
