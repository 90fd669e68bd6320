/*
 * Dialogue command "branchOtherDoesntMeetsFriendshipLevel": measures the player's reputation with
 * another villager, whose code is in bits[1], found in the speaker's village. The dialogue
 * restarts at bits[3] when that reputation falls short of the level in bits[2]. If the village has
 * no such villager, the command does nothing.
 */
using System;
using System.Collections.Generic;
using Plukit.Base;

namespace Dornenor.Behavior.Conversation.DialogueCommands {
	public class BranchOtherDoesntMeetsFriendshipLevel : IDialogueCommandBuilder {

		public string Kind { get { return "branchOtherDoesntMeetsFriendshipLevel"; } }

		public IEnumerable<Timestep> Execute(string[] bits, IDialogueCommandsApi api) {
			var level = bits[2];
			var target = bits[3];
			
			Villager v;
			// A villager code not present in this village ends the command without branching, so
			// absence does not count as falling short of the level.
			if (!api.Speaker.GetVillage().TryGetVillagerByCode(bits[1], out v)) {
				yield break;
			}

			var repLevel = GameContext.ReputationDatabase.GetReputationLevel(level);
			
			if (!repLevel.Meets(api.PlayerEntity.PlayerEntityLogic.GetReputation(v.NameCode))) {
				api.RestartDialog(target);
			}
			yield break;
		}
		
		public void Verify(string[] bits, Yarn.Dialogue dialogue) {
			
			if (bits.Length < 4) {
				throw new Exception("Incorrect number of arguments for branchOtherDoesntMeetsFriendshipLevel. Needs: villager, friendshipLevel, targetNode.");
			}

			// The villager code is checked only when the definition database is loaded; otherwise
			// Verify goes straight to the level and node checks.
			if (ServerContext.VillagerDefinitionDatabase != null) {
				try {
					ServerContext.VillagerDefinitionDatabase.Get(bits[1]);
				} catch (Exception) {
					throw new Exception("Unable to find the villager with code: " + bits[1]);
				}
			}
			
			var friendLevel = bits[2];
			try {
				GameContext.ReputationDatabase.GetReputationLevel(friendLevel);
			} catch (Exception) {
				throw new Exception("Incorrect reputation level in branchOtherMeetsFriendshipLevel: " + friendLevel);
			}
			
			var node = bits[3];
			if (!dialogue.NodeExists(node)) {
				throw new Exception("Unable to find the dialogue node: " + node);
			}
		}
	}
}
