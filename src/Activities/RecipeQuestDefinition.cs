/*
 * Specialises the fetch quest for a requested recipe, supplying the has-quest emote and drawing
 * the quest and expiry dialogue at random from the recipe-quest pools.
 */
using Dornenor.Behavior;
using Dornenor.Behavior.Conversation;
using Dornenor.Logic;
using Dornenor.Player;

namespace Dornenor.Activities
{
    public class RecipeQuestDefinition : FetchQuestDefinition {
		public RecipeQuestDefinition(long id, string kindCode, VillagerId giver, int expiry, string rewardPool, ItemStack[] items) :
			base(id, kindCode, giver, expiry, rewardPool, items) {}

		/// <summary>
		/// Used by the builder's Restore, which fills the fields from saved data.
		/// </summary>
		internal RecipeQuestDefinition() {}

		protected override string PickQuestEmote() {
			return "dornenor.emote.HasQuest";
		}
		public override DialogueSpecification PickQuestDialogue() {
			return GameContext.DialogueDatabase.GetRandomDialogueFromPool(DialogueType.Quest, "dornenor.dialoguePool.quest.RecipeQuest");
		}

		public override DialogueSpecification PickExpiryDialogue() {
			return GameContext.DialogueDatabase.GetRandomDialogueFromPool(DialogueType.Quest, "dornenor.dialoguePool.quest.RecipeQuestExpiry");
		}
	}
}
