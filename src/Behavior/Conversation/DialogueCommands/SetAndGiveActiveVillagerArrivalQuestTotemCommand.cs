/*
 * Creates a fresh GiveActiveVillagerArrivalQuestTotemCommand and relays each timestep it yields,
 * so both dialogue names give the totem with the same emote steps.
 */
using System.Collections.Generic;
using Plukit.Base;

namespace Dornenor.Behavior.Conversation.DialogueCommands {
	public class SetAndGiveActiveVillagerArrivalQuestTotemCommand : IDialogueCommandBuilder {
		public string Kind {
			get {
				return "setAndGiveActiveVillagerArrivalQuestTotem";
			}
		}

		public IEnumerable<Timestep> Execute(string[] bits, IDialogueCommandsApi api) {
			var giveCommand = new GiveActiveVillagerArrivalQuestTotemCommand();
			foreach (var timeStep in giveCommand.Execute(bits, api)) {
				yield return timeStep;
			}
		}
		public void Verify(string[] bits, Yarn.Dialogue dialogue) { }
	}
}
