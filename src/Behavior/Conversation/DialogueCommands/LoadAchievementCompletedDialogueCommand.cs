/*
 * Stores in the dialogue variable bits[2] whether the player has unlocked the achievement with
 * code bits[1]. The achievement is looked up through a temporary blob holding the code, as in the
 * branch command. Verify checks that the variable starts with "$" and that the lookup does not
 * throw.
 */
using System;
using System.Collections.Generic;
using Plukit.Base;

namespace Dornenor.Behavior.Conversation.DialogueCommands {

	public class LoadAchievementCompletedDialogueCommand : IDialogueCommandBuilder {

		public string Kind { get { return "loadAchievementCompleted"; } }

		public IEnumerable<Timestep> Execute(string[] bits, IDialogueCommandsApi api) {

			var achievement = bits[1];
			var blob = BlobAllocator.Blob(true);
			blob.SetString("code", achievement);
			var achieve = GameContext.AchievementDatabase.GetAchievementConfiguration(blob);
			Blob.Deallocate(ref blob);

			// The result is stored as a bool Yarn value, so the dialogue can test it itself
			// instead of this command branching.
			api.SetDialogueVariable(bits[2], new Yarn.Value(api.PlayerEntity.Achievements.IsUnlocked(achieve)), false);
			yield break;
		}

		public void Verify(string[] bits, Yarn.Dialogue dialogue) {
			if (bits.Length < 3) {
				throw new Exception("Incorrect number of arguments for branchAchievementNotCompleted. Needs: achievementCode, targetNode.");
			}
			var variable = bits[2];
			if (!variable.StartsWith("$")) {
				throw new Exception("Unable to get the parse the second argument as a variable. Variables must start with $.");
			}
			var achievement = bits[1];
			var blob = BlobAllocator.Blob(true);
			blob.SetString("code", achievement);
			try {
				GameContext.AchievementDatabase.GetAchievementConfiguration(blob);
			} catch (Exception e) {


				throw new Exception("Unable to get the parse the first argument as an achievement: " + achievement + ".", e);
			} finally {
				// The blob is released in finally, so a failed lookup does not leave it allocated.
				Blob.Deallocate(ref blob);
			}
		}
	}
}
