/*
 * Dialogue command "acceptQuest": takes the speaker's active quest, records it in the player's
 * quest log and, if the quest has a starter item, spawns that item as a dropped item at the
 * speaker between two docking emotes. It then marks the quest accepted. Execute is a lazy
 * iterator, so the code after each yield runs only when the caller asks for the next value.
 */
using System.Collections.Generic;
using Plukit.Base;
using Dornenor.Logic;
using Dornenor.Notifications;

namespace Dornenor.Behavior.Conversation.DialogueCommands {
	public class AcceptCurrentQuestCommand : IDialogueCommandBuilder {

		public string Kind { get { return "acceptQuest"; } }

		public IEnumerable<Timestep> Execute(string[] bits, IDialogueCommandsApi api) {
			var speaker = api.Speaker;
			
			var quest = speaker.GetActiveQuest();
			// With no active quest there is nothing to accept, and the iterator ends without
			// yielding.
			if (quest == null) yield break;

			var pEl = api.PlayerEntity.PlayerEntityLogic;

			pEl.QuestLog.AcceptQuest(quest, speaker.GetFacade());

			// Give them the quest item..
			var questItem = quest.StarterItem();
			// The spawn sits between the begin and end yields, so the item drops only after the
			// caller resumes from the begin emote step.
			if (!questItem.IsNull()) {
				yield return speaker.GetStep() + speaker.Emote("dornenor.emote.DockItem.begin");
				ServerContext.VillageDirector.UniverseFacade.SpawnDroppedItem(api.PlayerEntity, questItem, speaker.Physics().Position, speaker.Heading().ToVector(), new Vector3D(), true, true);
				yield return speaker.GetStep() + speaker.Emote("dornenor.emote.DockItem.end");
			}
			
			// SetAccepted runs last, after the item steps. The `as` cast passes null when the
			// speaker is not a Villager.
			quest.SetAccepted(speaker as Villager);
		}
		
		public void Verify(string[] bits, Yarn.Dialogue dialogue) {
			
		}
	}
}
