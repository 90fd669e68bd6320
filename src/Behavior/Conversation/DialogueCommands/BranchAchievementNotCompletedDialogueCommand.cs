/*
 * Dialogue command that jumps to a target node when the player has not unlocked a given
 * achievement. Execute looks the achievement up by wrapping its code in a temporary blob, then
 * restarts the dialogue at bits[2] if that achievement is still locked. Verify checks the argument
 * count, that the node exists and that the lookup does not throw.
 */
using System.Collections.Generic;
using Plukit.Base;

namespace Dornenor.Behavior.Conversation.DialogueCommands {

	public class BranchAchievementNotCompletedDialogueCommand : IDialogueCommandBuilder {

		public string Kind { get { return "branchAchievementNotCompleted"; } }

		public IEnumerable<Timestep> Execute(string[] bits, IDialogueCommandsApi api) {

			var target = bits[2];
			var achievement = bits[1];

			// The lookup takes a blob with a "code" entry, so one is allocated for the call and
			// released straight after.
			var blob = BlobAllocator.Blob(true);
			blob.SetString("code", achievement);
			var achieve = GameContext.AchievementDatabase.GetAchievementConfiguration(blob);
			Blob.Deallocate(ref blob);

			if (!api.PlayerEntity.Achievements.IsUnlocked(achieve)) {
				api.RestartDialog(target);
			}

			// Nothing is waited for; any branch happens on the first enumeration step, because an
			// iterator body only runs when it is enumerated.
			yield break;
		}

		public void Verify(string[] bits, Yarn.Dialogue dialogue) {
			if (bits.Length < 3) {
				throw new System.Exception("Incorrect number of arguments for branchAchievementNotCompleted. Needs: achievementCode, targetNode.");
			}
			var node = bits[2];
			if (!dialogue.NodeExists(node)) {
				throw new System.Exception("Unable to find the dialogue node: " + node);
			}

			var achievement = bits[1];
			var blob = BlobAllocator.Blob(true);
			blob.SetString("code", achievement);
			try {
				GameContext.AchievementDatabase.GetAchievementConfiguration(blob);
			} catch (System.Exception e) {


				throw new System.Exception("Unable to get the parse the first argument as an achievement: " + achievement + ".", e);
			} finally {
				// finally releases the blob whether or not the lookup threw.
				Blob.Deallocate(ref blob);
			}
		}
	}
}
