/*
 * Dialogue command "logToActiveDailyQuest": when the speaker has an active quest, turns on
 * daily-quest dialogue storing in the api with that quest's unique code, title and expiry date.
 * With no active quest, it does nothing.
 */
using System.Collections.Generic;
using Plukit.Base;

namespace Dornenor.Behavior.Conversation.DialogueCommands {
	public class LogToActiveDailyQuestCommand : IDialogueCommandBuilder {

		public string Kind { get { return "logToActiveDailyQuest"; } }

		public IEnumerable<Timestep> Execute(string[] bits, IDialogueCommandsApi api) {
			var quest = api.Speaker.GetActiveQuest();
			if (quest == null) yield break;
			
			var questCode = quest.GenerateUniqueCode();
			
			api.SetStoringOfDailyQuestDialogue(true, questCode, quest.GetQuestTitle(), quest.ExpiryDate);
			yield break;
		}
		
		public void Verify(string[] bits, Yarn.Dialogue dialogue) {
			// Nothing to verify
		}
	}
}
