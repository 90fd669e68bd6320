/*
 * Implements a delivery quest: the giver asks the player to carry one unit of _questItem to a
 * second villager, the target. StarterItem gives the player a stack made from a clone of the item,
 * and Completable and CompleteQuest check for and take back one unit. The dialogue variables
 * expose the item and the target's name code. DeliveryQuestDefinitionBuilder locks the target for
 * quests when it picks it, and CompleteQuest, ExpireQuest and CleanupQuest each release that lock.
 * Store and Restore save and load the item and the name code on top of the base quest data, using
 * the keys "item" and "targetName".
 */
using Plukit.Base;
using Dornenor.Behavior;
using Dornenor.Behavior.Conversation;
using Dornenor.Items;
using Dornenor.Logic;

namespace Dornenor.Activities
{
    public class DeliveryQuestDefinition : QuestDefinition
    {
        /// <summary>
        /// The item to deliver; set by the constructor or rebuilt from the "item" child blob in
        /// Restore.
        /// </summary>
        private Item _questItem;
        /// <summary>
        /// Name code of the target villager; used here only as the $target dialogue variable and
        /// saved under "targetName".
        /// </summary>
        private string _targetNameCode;

        public DeliveryQuestDefinition(long id,
            string kindCode,
            VillagerId giver,
            VillagerId target,
            string targetNameCode,
            int expiry,
            string rewardPool,
            Item item):base(id, kindCode, giver, target, expiry, rewardPool)
        {
            _questItem = item;
            _targetNameCode = targetNameCode;
        }

        /// <summary>
        /// Parameterless constructor for DeliveryQuestDefinitionBuilder.Restore, which fills the
        /// fields by calling Restore right after.
        /// </summary>
        internal DeliveryQuestDefinition() { }

        public override bool Completable(Player.PlayerEntityLogic pel)
        {
            var inventory = pel.PlayerEntity.Inventory;
            // Checks for a single unit, matching the one-unit stack StarterItem hands out.
            return inventory.HasItem(new ItemStack(_questItem, 1));
        }

        public override void CompleteQuest(Player.PlayerEntityLogic pel)
        {
            // Takes the delivered unit out of the inventory before passing control to the base
            // completion.
            pel.PlayerEntity.Inventory.RemoveItem(new ItemStack(_questItem, 1));
            Villager target;
            // Makes the target available for new quests again; if the lookup fails, only the base
            // completion runs.
            if (ServerContext.VillageDirector.Village.TryGetVillagerById(Target, out target))
                target.SetUnavailableForQuests(false);
            base.CompleteQuest(pel);
        }

        public override void ExpireQuest(Player.PlayerEntityLogic pel)
        {
            // Expiry releases the target the same way completion does, but it leaves the delivery
            // item with the player.
            Villager v;
            if (ServerContext.VillageDirector.Village.TryGetVillagerById(Target, out v))
                v.SetUnavailableForQuests(false);
            base.ExpireQuest(pel);
        }

        /// <summary>
        /// Only releases the target; no base method is called here.
        /// </summary>
        public override void CleanupQuest()
        {
            Villager v;
            if (ServerContext.VillageDirector.Village.TryGetVillagerById(Target, out v))
                v.SetUnavailableForQuests(false);
        }

        /// <summary>
        /// Both the giver and the target count as part of this quest.
        /// </summary>
        public override bool ContainsVillager(Villager v)
        {
            if (v.Id == Target)
                return true;
            return v.Id == Giver;
        }

        public override DialogueSpecification PickExpiryDialogue()
        {
            return GameContext.DialogueDatabase.GetRandomDialogueFromPool(
                DialogueType.Quest, "dornenor.dialoguePool.quest.DeliveryQuestExpiry");
        }

        public override DialogueSpecification PickQuestDialogue()
        {
            return GameContext.DialogueDatabase.GetRandomDialogueFromPool(
                DialogueType.Quest, "dornenor.dialoguePool.quest.DeliveryQuest");
        }

        public override void Setup(IDirectorUniverseFacade facade) { }

        public override void SetupQuestDialogueVariables(DialogueState dialogue)
        {
            dialogue.SetItemVariable("$deliveryItem", _questItem, false);
            dialogue.SetQuestVariable("$target", _targetNameCode);
        }

        protected override string PickQuestEmote()
        {
            return "dornenor.emote.HasQuest";
        }

        public override void Store(Blob blob)
        {
            base.Store(blob);
            // The item goes into its own child blob, which Restore reads back with
            // ItemDatabase.SpawnItem.
            _questItem.Store(blob.FetchBlob("item"));
            blob.SetString("targetName", _targetNameCode);
        }

        public override void Restore(Blob blob)
        {
            base.Restore(blob);
            _questItem = GameContext.ItemDatabase.SpawnItem(blob.GetBlob("item"),null);
            _targetNameCode = blob.GetString("targetName");
        }

        public override ItemStack StarterItem()
        {
            // Builds the stack from _questItem.Clone(null) rather than from _questItem itself.
            return new ItemStack(_questItem.Clone(null), 1);
        }

        public override void SetAccepted(Villager villager)
        {
            // The only one of the three quest kinds here whose SetAccepted does anything.
            villager.FlagActiveQuestTaken();
        }

        public override string GenerateUniqueCode()
        {
            // Includes both the giver and target ids, so each giver–target pair gets its own code.
            return "dornenor.dailyQuest.DeliveryQuest." + Giver + "." + Target;
        }

        public override string GetQuestTitle()
        {
            return "dornenor.dailyQuest.DeliveryQuest";
        }
    }
}
