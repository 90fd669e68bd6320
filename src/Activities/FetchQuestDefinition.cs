/*
 * Implements a fetch quest in which the giver wants one or more item stacks from the player. The
 * giver is passed to the base as both giver and target, so no second villager is involved and
 * nothing needs releasing. Completable requires every stack to be in the inventory, and
 * CompleteQuest then removes each one before the base completion runs. Only the first stack is
 * named in dialogue. Store writes the stacks as numbered child blobs plus a count, and Restore
 * uses that count to size the array.
 */
using Plukit.Base;
using Dornenor.Behavior;
using Dornenor.Behavior.Conversation;
using Dornenor.Logic;

namespace Dornenor.Activities
{
    public class FetchQuestDefinition: QuestDefinition
    {
        /// <summary>
        /// Stacks the player must hand in; FetchQuestDefinitionBuilder passes a one-element array,
        /// and dialogue reads only index 0.
        /// </summary>
        private ItemStack[] _questItems;

        public FetchQuestDefinition(
            long id,
            string kindCode,
            VillagerId giver,
            int expiry,
            string rewardPool, 
            ItemStack[] items) : base(id, kindCode, giver, giver, expiry, rewardPool)
        {
            _questItems = items;
        }


        /// <summary>
        /// Used by FetchQuestDefinitionBuilder.Restore, which calls Restore right after to fill the
        /// fields.
        /// </summary>
        internal FetchQuestDefinition() { }

        protected override string PickQuestEmote()
        {
            return "dornenor.emote.HasQuest";
        }

        public override void Store(Blob blob)
        {
            base.Store(blob);
            var b = blob.FetchBlob("items");
            for (var i = 0; i < _questItems.Length; i++)
            {
                // Each stack goes into a child blob keyed by its index as a string: "0", "1" and
                // so on.
                _questItems[i].Store(b.FetchBlob(i.ToString()));
            }
            // The count is stored beside the children so Restore knows how many keys to read.
            b.SetLong("count", _questItems.Length);
        }

        public override void Restore(Blob blob)
        {
            base.Restore(blob);
            var b = blob.GetBlob("items");
            // A missing count defaults to 0, which gives an empty array and no stacks to read.
            _questItems = new ItemStack[(int)b.GetLong("count",0)];
            for (var i = 0; i < _questItems.Length; i++)
            {
                _questItems[i] = GameContext.ItemDatabase.SpawnItemStack(b.GetBlob(i.ToString()),null);
            }
        }

        public override void SetupQuestDialogueVariables(DialogueState dialogue)
        {
            dialogue.SetItemVariable("$fetchItem", _questItems[0].Item, false);
        }

        public override bool Completable(Player.PlayerEntityLogic pel)
        {
            var inventory = pel.PlayerEntity.Inventory;
            foreach (var stack in _questItems)
            {
                // Stops at the first stack the inventory lacks.
                if (!inventory.HasItem(stack)) return false;
            }
            return true;
        }

        public override DialogueSpecification PickQuestDialogue()
        {
            return GameContext.DialogueDatabase.GetRandomDialogueFromPool(
                DialogueType.Quest, "dornenor.dialoguePool.quest.FetchQuest");
        }

        public override void CompleteQuest(Player.PlayerEntityLogic pel)
        {
            foreach (var stack in _questItems)
            {
                // Removes each required stack before the base completion runs.
                pel.PlayerEntity.Inventory.RemoveItem(stack);
            }
            base.CompleteQuest(pel);
        }

        public override DialogueSpecification PickExpiryDialogue()
        {
            return GameContext.DialogueDatabase.GetRandomDialogueFromPool(
                DialogueType.Quest, "dornenor.dialoguePool.quest.FetchQuestExpiry");
        }

        public override void Setup(IDirectorUniverseFacade facade) { }

        public override ItemStack StarterItem()
        {
            // Returns an empty stack, unlike the delivery quest, which hands out the item.
            return new ItemStack();
        }

        public override void SetAccepted(Villager villager) { }

        public override bool ContainsVillager(Villager v)
        {
            return v.Id == Giver;
        }

        public override string GenerateUniqueCode()
        {
            // Target equals the giver here, so the code identifies the giver.
            return "dornenor.dailyQuest.FetchQuest." + Target;
        }

        public override string GetQuestTitle()
        {
            return "dornenor.dailyQuest.FetchQuest";
        }
    }
}
