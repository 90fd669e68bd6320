/*
 * Unlocks the achievement with code bits[1] for the player, passing whether creative mode is on.
 * The code is also looked up through a temporary blob, as in Verify, which rejects codes whose
 * lookup throws.
 */
using System;
using System.Collections.Generic;
using Plukit.Base;

namespace Dornenor.Behavior.Conversation.DialogueCommands {

	public class UnlockAchievementDialogueCommand : IDialogueCommandBuilder {

		public string Kind { get { return "UnlockAchievement"; } }

		public IEnumerable<Timestep> Execute(string[] bits, IDialogueCommandsApi api) {

			var achievement = bits[1];

			var blob = BlobAllocator.Blob(true);
			blob.SetString("code", achievement);
			var achieve = GameContext.AchievementDatabase.GetAchievementConfiguration(blob);
			Blob.Deallocate(ref blob);
			// FriendlyUnlockAchievement receives the code string from bits[1] together with the
			// creative-mode flag of the player's logic.
			api.PlayerEntity.Achievements.FriendlyUnlockAchievement((api.PlayerEntity.Logic as Player.PlayerEntityLogic).CreativeModeEnabled(), achievement);
			yield break;
		}

		public void Verify(string[] bits, Yarn.Dialogue dialogue) {
			if (bits.Length < 2) {
				throw new Exception("Incorrect number of arguments for branchAchievementNotCompleted. Needs: achievementCode.");
			}

			var achievement = bits[1];
			var blob = BlobAllocator.Blob(true);
			blob.SetString("code", achievement);
			try {
				GameContext.AchievementDatabase.GetAchievementConfiguration(blob);
			} catch (Exception e) {


				throw new Exception("Unable to get the parse the first argument as an achievement: " + achievement + ".", e);
			} finally {
				// finally frees the blob on both the success path and the failure path.
				Blob.Deallocate(ref blob);
			}
		}
	}
}
