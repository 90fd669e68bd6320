/*
 * Asks the village held by ServerContext.VillageDirector, not the speaker's village, to reset the
 * off-map area whose template code is bits[1]. Verify checks only that the code is given.
 */
using System;
using System.Collections.Generic;
using Plukit.Base;

namespace Dornenor.Behavior.Conversation.DialogueCommands {

	public class RequestOffmapResetCommand : IDialogueCommandBuilder {

		public string Kind { get { return "requestOffmapReset"; } }

		public IEnumerable<Timestep> Execute(string[] bits, IDialogueCommandsApi api) {
			ServerContext.VillageDirector.Village.RequestOffmapReset(bits[1]);
			yield break;
		}

		public void Verify(string[] bits, Yarn.Dialogue dialogue) {
			if (bits.Length < 2) {
				throw new Exception("Incorrect number of arguments for requestOffmapReset. Needs: offmapTemplateCode.");
			}
		}
	}
}
