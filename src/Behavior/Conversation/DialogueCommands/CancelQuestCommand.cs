/*
 * Two commands that drop quests through dialogue. cancelQuest cancels the player's quest that
 * matches the speaker's active quest and also deletes its daily journal entry. cancelDailyQuest
 * only deletes the journal entry for the speaker's active quest. Neither reads arguments, and both
 * Verify methods accept anything.
 */
using System.Collections.Generic;
using Plukit.Base;
using Dornenor.Activities;

namespace Dornenor.Behavior.Conversation.DialogueCommands {
	public class CancelQuestCommand : IDialogueCommandBuilder {
		public string Kind {
			get {
				return "cancelQuest";
			}
		}

		public IEnumerable<Timestep> Execute(string[] bits, IDialogueCommandsApi api) {
			Quest plQuest;
			if(!api.PlayerEntity.PlayerEntityLogic.QuestLog.TryGetQuestFromDefinition(api.Speaker.GetActiveQuest(), out plQuest)) {
				yield break;
			}

			// Cancel runs before the journal delete. The journal key is the unique code generated
			// from the quest's definition.
			plQuest.Cancel(api.PlayerEntity.PlayerEntityLogic);

			var questCode = plQuest.GetDefintion().GenerateUniqueCode();
			api.PlayerEntity.PlayerEntityLogic.Journal.DeleteDailyQuest(questCode);

			yield break;
		}
		public void Verify(string[] bits, Yarn.Dialogue dialogue) { }
	}

	public class CancelDailyQuestCommand : IDialogueCommandBuilder
	{
		public string Kind
		{
			get
			{
				return "cancelDailyQuest";
			}
		}

		public IEnumerable<Timestep> Execute(string[] bits, IDialogueCommandsApi api)
		{
			var quest = api.Speaker.GetActiveQuest();
			// With no active quest there is nothing to delete. In every case this command leaves
			// the quest log untouched.
			if (quest == null)
			{
				yield break;
			}
			var questCode = quest.GenerateUniqueCode();
			api.PlayerEntity.PlayerEntityLogic.Journal.DeleteDailyQuest(questCode);
			yield break;
		}
		public void Verify(string[] bits, Yarn.Dialogue dialogue) { }
	}
}
