/*
 * Dialogue command "branchMeetsFriendshipLevel": restarts the dialogue at the target node when the
 * player's reputation with the speaking villager meets the named level. Unlike the negated
 * variant, it first exits quietly when there is no player entity or player logic. For a player who
 * has not finished the tutorial, it also declines to branch until the MaxBarn main quest is
 * complete in the journal.
 */
using System;
using System.Collections.Generic;
using Plukit.Base;

namespace Dornenor.Behavior.Conversation.DialogueCommands {
	public class BranchMeetsFriendshipLevel : IDialogueCommandBuilder {

		public string Kind { get { return "branchMeetsFriendshipLevel"; } }

		public IEnumerable<Timestep> Execute(string[] bits, IDialogueCommandsApi api) {
			var level = bits[1];
			var target = bits[2];

			var villager = api.Speaker.GetNameCode();

			// The level is resolved before the null checks, so an unknown level name throws even
			// when there is no player.
			var repLevel = GameContext.ReputationDatabase.GetReputationLevel(level);
			
			if (api.PlayerEntity == null) {
				yield break;
			}

			if (api.PlayerEntity.PlayerEntityLogic == null) {
				yield break;
			}

			// Both conditions must hold to block the branch: the tutorial is unfinished and the
			// MaxBarn quest is incomplete. If either is satisfied, the reputation test runs.
			if (!api.PlayerEntity.PlayerEntityLogic.HasCompletedTutorial) {
				if (!api.PlayerEntity.PlayerEntityLogic.Journal.IsQuestComplete("dornenor.mainQuest.MaxBarn")) {
					// Besides skipping the branch, this clears the api's ShowQuestRepNotification
					// flag before leaving.
					api.ShowQuestRepNotification = false;
					Logger.WriteLine("Skipping going to friendship quest due to not owning a license.");
					yield break;
				}
			}
			
			if (repLevel.Meets(api.PlayerEntity.PlayerEntityLogic.GetReputation(villager))) {
				api.RestartDialog(target);
			}
			yield break;
		}

		public void Verify(string[] bits, Yarn.Dialogue dialogue) {
			if (bits.Length < 3) {
				throw new Exception("Incorrect number of arguments for branchMeetsFriendshipLevel. Needs: friendshipLevel, targetNode.");
			}

			var friendLevel = bits[1];
			try {
				GameContext.ReputationDatabase.GetReputationLevel(friendLevel);
			} catch (Exception) {
				throw new Exception("Incorrect reputation level in branchMeetsFriendshipLevel: " + friendLevel);
			}
			
			var node = bits[2];
			if (!dialogue.NodeExists(node)) {
				throw new Exception("Unable to find the dialogue node: " + node);
			}
		}
	}
}
