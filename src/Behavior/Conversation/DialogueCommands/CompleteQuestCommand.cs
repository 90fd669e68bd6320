/*
 * Dialogue command "completeQuest": finds the player's quest for the speaking villager by id and,
 * if it can be completed, completes it, records the daily quest in the journal, clears the
 * speaker's active quest and hands over the reward. The reward is spawned as a dropped item at the
 * speaker between two docking emote steps. When none of the reward stack fits, an inventory-full
 * notification is shown first.
 */
using System.Collections.Generic;
using Plukit.Base;
using Dornenor.Activities;
using Dornenor.Notifications;

namespace Dornenor.Behavior.Conversation.DialogueCommands {
	public class CompleteQuestCommand : IDialogueCommandBuilder {

		public string Kind { get { return "completeQuest"; } }

		public IEnumerable<Timestep> Execute(string[] bits, IDialogueCommandsApi api) {

			var speaker = api.Speaker;
			var playerEntity = api.PlayerEntity;
			
			var villagerId = speaker.GetID();
			
			Quest plQuest;
			// If this villager has no quest, or the quest is not yet completeable, the command
			// ends silently and the speaker's active quest stays in place.
			if (!playerEntity.PlayerEntityLogic.QuestLog.TryGetQuestForVillager(villagerId, out plQuest)) yield break;
			
			if (!plQuest.IsCompleteable(playerEntity.PlayerEntityLogic)) yield break;

			plQuest.Complete(playerEntity.PlayerEntityLogic);

			//Log the journal item for the daily quest
			var questCode = plQuest.GetDefintion().GenerateUniqueCode();
			
			playerEntity.PlayerEntityLogic.Journal.CompleteDailyQuest(questCode);

			speaker.SetActiveQuest(null);

			var reward = plQuest.GetReward();
			
			// The reward is still dropped when it does not fit; the notification only informs the
			// player.
			if (!playerEntity.PlayerEntityLogic.CanFitSomeOfStackInInventory(reward)) {
				var note = GameContext.NotificationDatabase.CreateNotificationFromCode("dornenor.notifications.inventoryFull", playerEntity.Step, NotificationParams.EmptyParams, false);
				playerEntity.PlayerEntityLogic.ShowNotification(note);
			}
			
			yield return speaker.GetStep() + speaker.Emote("dornenor.emote.DockItem.begin");

			// The spawn sits between the begin and end emote yields, so it happens only after the
			// caller resumes from the first step.
			ServerContext.VillageDirector.UniverseFacade.SpawnDroppedItem(playerEntity, reward, speaker.Physics().Position, speaker.Heading().ToVector(), new Vector3D(), true, true);

			yield return speaker.GetStep() + speaker.Emote("dornenor.emote.DockItem.end");
		}
		
		public void Verify(string[] bits, Yarn.Dialogue dialogue) {
			// nothing to verify
		}
	}
}
