/*
 * Removes the speaking villager's temporary bounds by setting them to null, undoing
 * setTemporaryOffmapLink.
 */
using System.Collections.Generic;
using Plukit.Base;

namespace Dornenor.Behavior.Conversation.DialogueCommands {

	public class ClearTemporaryLinkToOffmapCommand : IDialogueCommandBuilder {

		public string Kind { get { return "clearTemporaryOffmapLink"; } }

		public IEnumerable<Timestep> Execute(string[] bits, IDialogueCommandsApi api) {
			((Villager)api.Speaker).SetTemporaryBounds(null);
			yield break;
		}

		/// <summary>
		/// Takes no arguments, so there is nothing to verify.
		/// </summary>
		public void Verify(string[] bits, Yarn.Dialogue dialogue) {

		}
	}
}
