/*
 * Jumps to a node when the player holds a quest tied to the speaker's ID that has not expired and
 * that reports itself completable for the player's logic. Otherwise the dialogue continues
 * unchanged.
 */
using System.Collections.Generic;
using Plukit.Base;
using Dornenor.Activities;

namespace Dornenor.Behavior.Conversation.DialogueCommands {
	public class BranchQuestCompletableCommand : IDialogueCommandBuilder {
		public string Kind {
			get {
				return "branchQuestCompletable";
			}
		}

		public IEnumerable<Timestep> Execute(string[] bits, IDialogueCommandsApi api) {
			var id = api.Speaker.GetID();
			Quest questInst;
			// Looks the quest up by the villager's ID, not by the speaker's active quest
			// definition as branchQuestActive does.
			if(!api.PlayerEntity.PlayerEntityLogic.QuestLog.TryGetQuestForVillager(id, out questInst)) {
				yield break;
			}
			if (questInst.HasExpired(api.Speaker.GetFacade().DayNightCycle().Day, api.Speaker.GetFacade().DayNightCycle().Phase)) {
				yield break;
			}

			// The quest itself decides completability against the player's entity logic; this
			// command only branches and completes nothing.
			if(!questInst.IsCompleteable(api.PlayerEntity.PlayerEntityLogic)) {
				yield break;
			}

			var target = bits[1];
			api.RestartDialog(target);

			yield break;
		}
		public void Verify(string[] bits, Yarn.Dialogue dialogue) {
			if (bits.Length < 2)
			{
				throw new System.Exception("Incorrect number of arguments for branchQuestCompletable. Needs: targetNode.");
			}
			var targetNode = bits[1];
			if (!dialogue.NodeExists(targetNode)) {
				throw new System.Exception("Unable to find the dialogue node: " + targetNode);
			}
		}
	}
}
