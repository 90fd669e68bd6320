/*
 * Sets GetQuestRequested on the dialogue api when the speaker is not staying still and either the
 * player already holds this villager's quest, or the speaker has an active quest that is neither
 * completed in the log nor taken.
 */
using System.Collections.Generic;
using Plukit.Base;

namespace Dornenor.Behavior.Conversation.DialogueCommands {
	public class RequestGoToQuestIfAvailableCommand : IDialogueCommandBuilder {
		public string Kind {
			get {
				return "requestGoToQuestIfAvailable";
			}
		}

		public IEnumerable<Timestep> Execute(string[] bits, IDialogueCommandsApi api) {
			// A speaker that is staying still never requests, whatever the quest state.
			if (api.Speaker.GetStayingStill()) {
				yield break;
			}
			
			var questLog = api.PlayerEntity.PlayerEntityLogic.QuestLog;

			Dornenor.Activities.Quest activeInst;
			if(questLog.TryGetQuestForVillager(api.Speaker.GetID(), out activeInst)) {
				api.GetQuestRequested = true;
				yield break;
			}

			if (api.Speaker.GetActiveQuest() != null) {
				if (!questLog.QuestIsCompleted(api.Speaker.GetActiveQuest()) && !api.Speaker.IsActiveQuestTaken()) {
					api.GetQuestRequested = true;
				}
			}

			yield break;
		}
		public void Verify(string[] bits, Yarn.Dialogue dialogue) { }
	}
}
