/*
 * Gives the player an item named by dialogue arguments (itemType, itemCode, optional quantity,
 * optional mailItemIfFull). Execute resolves the item through DialogueCommandsManager.SpawnItem.
 * If the stack cannot fit, it tries to learn the item as a recipe; failing that, it shows an
 * inventory-full notification and may mail the stack. Any stack not handled this way is dropped
 * from the speaker between begin and end emotes. The item is then registered with the village
 * unlock database. Verify checks the same arguments up front.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Plukit.Base;
using Dornenor.Behavior.Unlocks;
using Dornenor.Core;
using Dornenor.Items;
using Dornenor.Items.ItemComponents;
using Dornenor.Logic;
using Dornenor.Notifications;

namespace Dornenor.Behavior.Conversation.DialogueCommands
{
    public class GiveItemToPlayerCommand : IDialogueCommandBuilder
    {
        public string Kind { get { return "giveItemToPlayer"; } }

        public IEnumerable<Timestep> Execute(string[] bits, IDialogueCommandsApi api)
        {
            var playerEntity = api.PlayerEntity;
            var speaker = api.Speaker;

            var item = DialogueCommandsManager.SpawnItem(bits, false);

            // An unregistered item ends the command with no emote, drop or unlock.
            if (item == Item.NullItem) //Not registered in item database, do nothing.
            {
                yield break;
            }

            // Quantity defaults to 1 and mailing defaults to on when the optional arguments are
            // absent.
            var quantity = 1;

            if (bits.Length > 3)
            {
                quantity = int.Parse(bits[3]);
            }

            var mailItemIfFull = true;

            if (bits.Length > 4)
            {
                mailItemIfFull = bool.Parse(bits[4]);
            }

            var giveStack = new ItemStack(item, quantity);

            bool dontGiveStack = false;
            // Only a stack that cannot fit even partly into the inventory is diverted; otherwise
            // the whole stack is dropped.
            if (!playerEntity.PlayerEntityLogic.CanFitSomeOfStackInInventory(giveStack))
            {
                
                var recipe = giveStack.Item as RecipeItem;
                
                
                // A recipe item with room for nothing is learnt directly instead of given, as long
                // as the player has a recipe book and the recipe is not refused.
                if (recipe != null && playerEntity.RecipeBook != null)
                {
                    if (playerEntity.RecipeBook.TryLearnRecipe(recipe.GetRecipe()))
                    {
                        var notif = GameContext.NotificationDatabase.CreateNotificationFromCode("dornenor.notifications.recipeLearnt", playerEntity.Step, NotificationParams.CreateFromItem(recipe.GetRecipe().Result), false);
                        playerEntity.PlayerEntityLogic.ShowNotification(notif);
                        dontGiveStack = true;
                    }
                }

                // Reached when the item is not a recipe or TryLearnRecipe returned false.
                if (!dontGiveStack)
                {
                    var note = GameContext.NotificationDatabase.CreateNotificationFromCode("dornenor.notifications.inventoryFull", playerEntity.Step, NotificationParams.EmptyParams, false);
                    playerEntity.PlayerEntityLogic.ShowNotification(note);
                    if (mailItemIfFull)
                    {
                        // A quest item that the inventory can force in is left to be dropped;
                        // anything else is mailed and not dropped.
                        if (!(item.GetComponents().Contains<QuestItemComponent>() && playerEntity.Inventory.CanForceQuestItem()))
                        {
                            dontGiveStack = true;
                            api.AddToItemMail(giveStack);
                        }
                    }
                }
            }

            yield return speaker.GetStep() + speaker.Emote("dornenor.emote.DockItem.begin");
            // The stack is spawned at the speaker's position along the speaker's heading.
            if (!dontGiveStack) ServerContext.VillageDirector.UniverseFacade.SpawnDroppedItem(playerEntity, giveStack, speaker.Physics().Position, speaker.Heading().ToVector(), Vector3D.Zero, true, true);
            yield return speaker.GetStep() + speaker.Emote("dornenor.emote.DockItem.end");
            // Runs after the end emote whether the stack was dropped, mailed or learnt as a
            // recipe, and also when it was neither mailed nor dropped.
            api.Speaker.GetVillage().UnlockDatabase.RegisterNewItem(item, ShippingUnlockNotificationShow.Show);
        }

        public void Verify(string[] bits, Yarn.Dialogue dialogue)
        {
            if (bits.Length < 3)
            {
                throw new Exception("Incorrect number of arguments for giveItemToPlayer. Needs: itemType, itemCode, [opt]quantity, [opt]mailItemIfFull");
            }
            // Resolves the item with the flag set to true, where Execute passes false.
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
