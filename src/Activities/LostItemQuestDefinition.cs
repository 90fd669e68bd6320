/*
 * Implements a lost-item quest: Setup drops a copy of _questItem at a random waypoint, owned by
 * the giver's entity, and passes ExpiryDate + 1 to the spawn. The player completes the quest by
 * bringing one unit back. Both completion and expiry remove one unit from the inventory before the
 * base logic runs. The giver is also the base target, so no second villager is involved. Store and
 * Restore save and load the item in an "item" child blob.
 */
using Plukit.Base;
using Dornenor.Behavior;
using Dornenor.Behavior.Conversation;
using Dornenor.Items;
using Dornenor.Logic;

namespace Dornenor.Activities
{
    public class LostItemQuestDefinition : QuestDefinition
    {
        /// <summary>
        /// The lost item; Setup drops stacks built from clones of it, and Completable looks for one
        /// unit of it.
        /// </summary>
        private Item _questItem;

        public LostItemQuestDefinition(
            long id,
            string kindCode,
            VillagerId giver,
            int expiry,
            string rewardPool,
            Item item) : base(id, kindCode, giver, giver, expiry, rewardPool)
        {
            _questItem = item;
        }

        /// <summary>
        /// Parameterless constructor for restoring; the fields stay unset until Restore runs.
        /// </summary>
        internal LostItemQuestDefinition() { }
        
        public override bool Completable(Player.PlayerEntityLogic pel)
        {
            var inventory = pel.PlayerEntity.Inventory;
            // One unit is enough, matching the single one-unit stack Setup drops.
            return inventory.HasItem(new ItemStack(_questItem, 1));
        }

        public override void CompleteQuest(Player.PlayerEntityLogic pel)
        {
            pel.PlayerEntity.Inventory.RemoveItem(new ItemStack(_questItem, 1));
            base.CompleteQuest(pel);
        }

        public override void ExpireQuest(Player.PlayerEntityLogic pel)
        {
            // Takes a unit of the item from the player even on expiry, unlike the delivery quest,
            // which leaves it with the player.
            pel.PlayerEntity.Inventory.RemoveItem(new ItemStack(_questItem, 1));
            base.ExpireQuest(pel);
        }

        public override DialogueSpecification PickExpiryDialogue()
        {
            return GameContext.DialogueDatabase.GetRandomDialogueFromPool(
                DialogueType.Quest, "dornenor.dialoguePool.quest.LostItemQuestExpiry");
        }

        public override DialogueSpecification PickQuestDialogue()
        {
            return GameContext.DialogueDatabase.GetRandomDialogueFromPool(
                DialogueType.Quest, "dornenor.dialoguePool.quest.LostItemQuest");
        }

        public override void Setup(IDirectorUniverseFacade facade)
        {           
            var v = ServerContext.VillageDirector.Village.GetVillager(Giver);
            // A giver spawned at the previous night has no entity until the universe adds it; a night
            // that comes before then (two quick /advanceTime) leaves no position to pick a waypoint from.
            if (v.EntityLogic == null) return;
            // Uses WaypointDatabase.Any, so the item can land at any waypoint the giver's village
            // path finder returns.
            var waypoint = v.Village.WaypointManager.PathFinder.FindRandomWaypoint(
                v,
                WaypointDatabase.Any,
                false,
                true);
            var position = waypoint.Position;
            // Places the drop at the waypoint position with two zero vectors, and passes one more
            // than the quest's own ExpiryDate as the last argument.
            facade.SpawnDroppedItem(
                v.Entity(),
                new ItemStack(_questItem.Clone(null), 1),
                position.ToVector3D(), 
                Vector3D.Zero,
                Vector3D.Zero,
                false,
                false,
                ExpiryDate+1);
            Logger.WriteLine("Dumping item at: "+position);
        }

        public override void SetupQuestDialogueVariables(DialogueState dialogue)
        {
            dialogue.SetItemVariable("$lostItem", _questItem, false);
        }

        protected override string PickQuestEmote()
        {
            return "dornenor.emote.HasQuest";
        }

        public override void Store(Blob blob)
        {
            base.Store(blob);
            _questItem.Store(blob.FetchBlob("item"));
        }

        public override void Restore(Blob blob)
        {
            base.Restore(blob);
            // Rebuilds the item from the same "item" child blob that Store writes.
            _questItem = GameContext.ItemDatabase.SpawnItem(blob.GetBlob("item"),null);
        }

        public override ItemStack StarterItem()
        {
            // Returns an empty stack; the item is placed in the world by Setup rather than given
            // to the player.
            return new ItemStack();
        }

        public override void SetAccepted(Villager villager) { }

        public override bool ContainsVillager(Villager v)
        {
            return v.Id == Giver;
        }

        public override string GenerateUniqueCode()
        {
            // Target is the giver here, so the code identifies the giver.
            return "dornenor.dailyQuest.LostItemQuest." + Target;
        }

        public override string GetQuestTitle()
        {
            return "dornenor.dailyQuest.LostItemQuest";
        }
    }
}
