/*
 * Dialogue command "branchDoesntMeetFriendshipLevel": looks up a named reputation level and
 * restarts the dialogue at the target node when the player's reputation with the speaking villager
 * does not meet it. Verify rejects scripts with fewer than two arguments, an unknown level or a
 * missing node.
 */
using System;
using System.Collections.Generic;
using Plukit.Base;

namespace Dornenor.Behavior.Conversation.DialogueCommands {
	public class BranchDoesntMeetFriendshipLevel : IDialogueCommandBuilder {

		public string Kind { get { return "branchDoesntMeetFriendshipLevel"; } }

		public IEnumerable<Timestep> Execute(string[] bits, IDialogueCommandsApi api) {
			var level = bits[1];
			var target = bits[2];
			
			var villager = api.Speaker.GetNameCode();

			// Verify only checks that this lookup does not throw, and the lookup is repeated here
			// on each run.
			var repLevel = GameContext.ReputationDatabase.GetReputationLevel(level);
			
			if (!repLevel.Meets(api.PlayerEntity.PlayerEntityLogic.GetReputation(villager))) {
				api.RestartDialog(target);
			}
			yield break;
		}
		
		public void Verify(string[] bits, Yarn.Dialogue dialogue) {
			if (bits.Length < 3) {
				throw new Exception("Incorrect number of arguments for branchDoesntMeetFriendshipLevel. Needs: friendshipLevel, targetNode.");
			}

			var friendLevel = bits[1];
			// Any exception from the lookup is rethrown with the command name and the bad level,
			// so the script error names its source.
			try {
				GameContext.ReputationDatabase.GetReputationLevel(friendLevel);
			} catch (Exception) {
				throw new Exception("Incorrect reputation level in branchDoesntMeetFriendshipLevel: " + friendLevel);
			}
			
			var node = bits[2];
			if (!dialogue.NodeExists(node)) {
				throw new Exception("Unable to find the dialogue node: " + node);
			}
		}
	}
}
