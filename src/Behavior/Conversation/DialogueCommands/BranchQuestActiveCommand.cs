/*
 * Jumps to a node when the speaker has an active quest that the player's quest log holds and that
 * has not expired by the current day and phase of the speaker's day-night cycle.
 */
using System.Collections.Generic;
using Plukit.Base;
using Dornenor.Activities;

namespace Dornenor.Behavior.Conversation.DialogueCommands {
	public class BranchQuestActiveCommand : IDialogueCommandBuilder {
		public string Kind {
			get {
				return "branchQuestActive";
			}
		}

		public IEnumerable<Timestep> Execute(string[] bits, IDialogueCommandsApi api) {
			var speaker = api.Speaker;
			// The checks stop in order: no active quest on the speaker, no matching entry in the
			// player's quest log, or an expired entry. Any of these leaves the dialogue where it
			// is.
			var quest = speaker.GetActiveQuest();
			if (quest == null) {
				yield break;
			}

			Quest plQuest;
			if(!api.PlayerEntity.PlayerEntityLogic.QuestLog.TryGetQuestFromDefinition(speaker.GetActiveQuest(), out plQuest)) {
				yield break;
			}
			// Expiry takes both the day and the phase, read from the speaker's facade at the
			// moment the command runs.
			if (plQuest.HasExpired(speaker.GetFacade().DayNightCycle().Day, api.Speaker.GetFacade().DayNightCycle().Phase)) {
				yield break;
			}

			var target = bits[1];
			api.RestartDialog(target);

			yield break;
		}

		public void Verify(string[] bits, Yarn.Dialogue dialogue) {
			if (bits.Length < 2)
			{
				throw new System.Exception("Incorrect number of arguments for branchQuestActive. Needs: targetNode.");
			}
			var targetNode = bits[1];
			if (!dialogue.NodeExists(targetNode)) {
				throw new System.Exception("Unable to find the dialogue node: " + targetNode);
			}
		}
	}
}
