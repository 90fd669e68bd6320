/*
 * Dialogue command "fillTotemWithQuestEntities": asks the speaker's village to fill the totem with
 * code bits[1] with quest items of tile code bits[2]. Verify validates both codes by looking them
 * up and lets any exception from the totem or tile database propagate.
 */
using System;
using System.Collections.Generic;
using Plukit.Base;

namespace Dornenor.Behavior.Conversation.DialogueCommands {
	public class FillTotemWithQuestEntitiesCommand : IDialogueCommandBuilder {

		public string Kind { get { return "fillTotemWithQuestEntities"; } }

		public IEnumerable<Timestep> Execute(string[] bits, IDialogueCommandsApi api) {
			var totemCode = bits[1];
			var tileCode = bits[2];
			api.Speaker.GetVillage().FillTotemWithQuestItems(totemCode, tileCode);
			yield break;
		}
		
		public void Verify(string[] bits, Yarn.Dialogue dialogue) {
			if (bits.Length < 3) {
				throw new Exception("Incorrect number of arguments for fillTotemWithQuestEntities. Needs: totemCode, tileCode");
			}
			var totemCode = bits[1];
			// The return value is unused; the call serves only as an existence check.
			GameContext.TotemDatabase.GetTotemConfiguration(totemCode);

			var tileCode = bits[2];
			GameContext.TileDatabase.GetTileConfiguration(tileCode);
		}
	}
}
