/*
 * Two commands around one village flag. saveCirahna sets it and passes false to the speaker's
 * SetSuppressLook. branchCirahnaSaved jumps to a node while the flag is set.
 */
using System.Collections.Generic;
using Plukit.Base;

namespace Dornenor.Behavior.Conversation.DialogueCommands {
	public class SaveCirahnaCommand : IDialogueCommandBuilder {
		public string Kind {
			get {
				return "saveCirahna";
			}
		}

		public IEnumerable<Timestep> Execute(string[] bits, IDialogueCommandsApi api) {
			// Sets the flag that branchCirahnaSaved reads as CirahnaSaved; neither command here
			// clears it.
			api.Speaker.GetVillage().SetCirahnaSaved();
			api.Speaker.SetSuppressLook(false);
			yield break;
		}
		public void Verify(string[] bits, Yarn.Dialogue dialogue) { }
	}

	public class BranchCirahnaSaved : IDialogueCommandBuilder {
		public string Kind {
			get {
				return "branchCirahnaSaved";
			}
		}

		public IEnumerable<Timestep> Execute(string[] bits, IDialogueCommandsApi api) {
			var node = bits[1];
			var saved = api.Speaker.GetVillage().CirahnaSaved;
			if(saved)
				api.RestartDialog(node);
			yield break;
		}
		/// <summary>
		/// Requires bits[1] to name a node in the dialogue.
		/// </summary>
		public void Verify(string[] bits, Yarn.Dialogue dialogue) {
			var targetNode = bits[1];
			if (!dialogue.NodeExists(targetNode)) {
				throw new System.Exception("Unable to find dialogue node: " + targetNode);
			}
		}
	}
}
