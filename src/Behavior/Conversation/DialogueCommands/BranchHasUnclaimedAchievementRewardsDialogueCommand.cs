/*
 * Jumps to a target node when at least one unlocked achievement with rewards still has its claim
 * flag unset. The flag is the dialogue variable named "$" plus the achievement code, which
 * GiveUnlockedAchievementRewardsCommand sets to 1 when it hands out the rewards.
 */
using System.Collections.Generic;
using Plukit.Base;

namespace Dornenor.Behavior.Conversation.DialogueCommands {

	public class BranchHasUnclaimedAchievementRewardsDialogueCommand : IDialogueCommandBuilder {

		public string Kind { get { return "branchHasUnclaimedAchievementRewards"; } }

		public IEnumerable<Timestep> Execute(string[] bits, IDialogueCommandsApi api) {

			var target = bits[1];

			var achievements = api.PlayerEntity.Achievements.GetAllUnlockedAchievements();

			foreach (var achievement in achievements) {
				// Achievements with no rewards have nothing to claim and are skipped.
				if (achievement.Config.Rewards.Length == 0) {
					continue;
				}
				// Zero means unclaimed; the first such achievement restarts the dialogue and stops
				// the scan.
				if (api.GetDialogueVariable("$" + achievement.Config.Code).AsNumber == 0) {
					api.RestartDialog(target);
					yield break;
				}
			}

			yield break;
		}

		public void Verify(string[] bits, Yarn.Dialogue dialogue) {
			if (bits.Length < 2) {
				throw new System.Exception("Incorrect number of arguments for branchHasUnclaimedAchievementRewards. Needs: targetNode.");
			}
			var node = bits[1];
			if (!dialogue.NodeExists(node)) {
				throw new System.Exception("Unable to find the dialogue node: " + node);
			}
		}
	}
}
