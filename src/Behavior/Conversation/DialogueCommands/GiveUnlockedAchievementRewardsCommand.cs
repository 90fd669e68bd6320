/*
 * Hands out the rewards of every unlocked achievement whose claim flag, the dialogue variable "$"
 * plus its code, is still 0. For each such achievement it sets the flag to 1, plays a begin emote
 * on the speaker, drops each reward stack from the speaker's position along its heading, and then
 * plays an end emote.
 */
using System.Collections.Generic;
using Plukit.Base;
using Dornenor.Core;
using Dornenor.Player;

namespace Dornenor.Behavior.Conversation.DialogueCommands {
	public class GiveUnlockedAchievementRewardsCommand : IDialogueCommandBuilder {

		public string Kind { get { return "giveUnlockedAchievementRewards"; } }

		public IEnumerable<Timestep> Execute(string[] bits, IDialogueCommandsApi api) {

			var speaker = api.Speaker;

			var achievements = api.PlayerEntity.Achievements.GetAllUnlockedAchievements();

			foreach (var achievement in achievements) {
				if (achievement.Config.Rewards.Length == 0) {
					continue;
				}
				if (api.GetDialogueVariable("$" + achievement.Config.Code).AsNumber == 0) {
					// This is the same variable that
					// BranchHasUnclaimedAchievementRewardsDialogueCommand reads, so once it is
					// set, this achievement no longer triggers that branch.
					api.SetDialogueVariable("$" + achievement.Config.Code, new Yarn.Value(1), false);

					// Each yield waits until the speaker's current step plus the value Emote
					// returns.
					yield return speaker.GetStep() + speaker.Emote("dornenor.emote.DockItem.begin");
					foreach (var itemStack in achievement.Config.Rewards) {
						ServerContext.VillageDirector.UniverseFacade.SpawnDroppedItem(api.PlayerEntity, itemStack,
							speaker.Physics().Position, speaker.Heading().ToVector(), Vector3D.Zero, true, true, -1);
					}
					yield return speaker.GetStep() + speaker.Emote("dornenor.emote.DockItem.end");
				}
			}

		}

		public void Verify(string[] bits, Yarn.Dialogue dialogue) {
		}
	}
}
