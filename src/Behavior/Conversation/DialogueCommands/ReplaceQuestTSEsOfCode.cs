/*
 * Dialogue command "replaceQuestTSEsOfCode": passes the tile code to replace (bits[1]) and its
 * replacement (bits[2]) to the speaker's village through ReplaceAllQuestTSEsOfCode. Verify checks
 * both codes by looking them up in the tile database.
 */
using System;
using System.Collections.Generic;
using Plukit.Base;

namespace Dornenor.Behavior.Conversation.DialogueCommands {
	public class ReplaceQuestTSEsOfCode : IDialogueCommandBuilder {

		public string Kind { get { return "replaceQuestTSEsOfCode"; } }

		public IEnumerable<Timestep> Execute(string[] bits, IDialogueCommandsApi api) {
			var replaceCode = bits[1];
			var replacementCode = bits[2];
			api.Speaker.GetVillage().ReplaceAllQuestTSEsOfCode(replaceCode, replacementCode);
			yield break;
		}

		public void Verify(string[] bits, Yarn.Dialogue dialogue) {
			if (bits.Length < 3) {
				throw new Exception("Incorrect number of arguments for replaceQuestTSEsOfCode. Needs: tileCodeToReplace, tileCodeForReplacement");
			}
			//validate tile codes
			GameContext.TileDatabase.GetTileConfiguration(bits[1]);
			// Both codes must exist as tile configurations; an unknown one throws from the lookup.
			GameContext.TileDatabase.GetTileConfiguration(bits[2]);
		}
	}
}
