/*
 * Gives the player an item only when they cannot afford its buy price. Arguments are read as in
 * giveItemToPlayer: itemType, itemCode, optional quantity and optional mailItemIfFull. After the
 * price check, the full-inventory handling is the same: learn a recipe, else notify and possibly
 * mail, else drop from the speaker between two emotes. The unlock database then registers the
 * item. Verify checks the arguments before the dialogue runs.
 */
using System;
using System.Collections.Generic;
using Plukit.Base;
using Dornenor.Behavior.Unlocks;
using Dornenor.Items;
using Dornenor.Items.ItemComponents;
using Dornenor.Logic;
using Dornenor.Notifications;

namespace Dornenor.Behavior.Conversation.DialogueCommands
{
    public class GiveItemToPlayerIfCantAffordCommand : IDialogueCommandBuilder
    {
        public string Kind { get { return "giveItemToPlayerIfCantAfford"; } }

        public IEnumerable<Timestep> Execute(string[] bits, IDialogueCommandsApi api)
        {
            var playerEntity = api.PlayerEntity;
            var speaker = api.Speaker;

            var item = DialogueCommandsManager.SpawnItem(bits, false);

            if (item == Item.NullItem)
            {
                // An unregistered item ends the command with nothing shown or given.
                yield break;
            }

            var quantity = 1;

            if (bits.Length > 3)
            {
                // Both optional arguments are parsed before the price check, so a malformed value
                // throws even for a player who can afford the item.
                quantity = int.Parse(bits[3]);
            }

            var mailItemIfFull = true;

            if (bits.Length > 4)
            {
                mailItemIfFull = bool.Parse(bits[4]);
            }

            // The price is the buy price of one item, not multiplied by quantity; a player with
            // enough money for it gets nothing and no emote plays.
            if (playerEntity.Inventory.CanAfford(ServerContext.VillageDirector.UniverseFacade.GetItemBuyPrice(playerEntity.PlayerEntityLogic, item)))
            {
                yield break;
            }

            var giveStack = new ItemStack(item, quantity);

            bool dontGiveStack = false;

            // Only a stack that cannot fit even partly leaves the plain drop path.
            if (!playerEntity.PlayerEntityLogic.CanFitSomeOfStackInInventory(giveStack))
            {
                
                var recipe = giveStack.Item as RecipeItem;
                
                
                // A recipe item is learnt straight into the recipe book when there is no room, if
                // a book exists and TryLearnRecipe succeeds.
                if (recipe != null && playerEntity.RecipeBook != null)
                {
                    if (playerEntity.RecipeBook.TryLearnRecipe(recipe.GetRecipe()))
                    {
                        var notif = GameContext.NotificationDatabase.CreateNotificationFromCode("dornenor.notifications.recipeLearnt", playerEntity.Step, NotificationParams.CreateFromItem(recipe.GetRecipe().Result), false);
                        playerEntity.PlayerEntityLogic.ShowNotification(notif);
                        dontGiveStack = true;
                    }
                }

                // The full-inventory notification is shown only when the item was not learnt as a
                // recipe.
                if (!dontGiveStack)
                {
                    var note = GameContext.NotificationDatabase.CreateNotificationFromCode("dornenor.notifications.inventoryFull", playerEntity.Step, NotificationParams.EmptyParams, false);
                    playerEntity.PlayerEntityLogic.ShowNotification(note);
                    if (mailItemIfFull)
                    {
                        // A quest item the inventory can force in skips mailing and is dropped;
                        // other items are mailed and not dropped.
                        if (!(item.GetComponents().Contains<QuestItemComponent>() && playerEntity.Inventory.CanForceQuestItem()))
                        {
                            dontGiveStack = true;
                            api.AddToItemMail(giveStack);
                        }
                    }
                }
            }

            yield return speaker.GetStep() + speaker.Emote("dornenor.emote.DockItem.begin");
            // Spawned at the speaker's position, facing the speaker's heading, between the begin
            // and end emotes.
            if (!dontGiveStack) ServerContext.VillageDirector.UniverseFacade.SpawnDroppedItem(playerEntity, giveStack, speaker.Physics().Position, speaker.Heading().ToVector(), Vector3D.Zero, true, true);
            yield return speaker.GetStep() + speaker.Emote("dornenor.emote.DockItem.end");
            // Registration follows every path that reaches the emotes, including when the item was
            // mailed or learnt.
            api.Speaker.GetVillage().UnlockDatabase.RegisterNewItem(item, ShippingUnlockNotificationShow.Show);
        }

        public void Verify(string[] bits, Yarn.Dialogue dialogue)
        {
            if (bits.Length < 3)
            {
                throw new Exception("Incorrect number of arguments for giveItemToPlayerIfCantAfford. Needs: itemType, itemCode, [opt]quantity, [opt]mailItemIfFull.");
            }
            // The item is resolved with the flag set to true, unlike Execute, which passes false.
            DialogueCommandsManager.SpawnItem(bits, true);

            int quantity;
            if (bits.Length > 3 && !int.TryParse(bits[3], out quantity))
            {
                throw new Exception("Unable to parse the third argument as an int. Was: " + bits[3]);
            }

            bool mailItemIfFull;
            if (bits.Length > 4 && !bool.TryParse(bits[4], out mailItemIfFull))
            {
                throw new Exception("Unable to parse the fourth argument as an bool. Was: " + bits[4]);
            }
        }
    }
}
