/*
 * Gives the player an item only if they have none of it anywhere it could already be. Execute
 * checks, in order: the item is registered, an already-learnt recipe, inventory count, worn
 * clothing, and the player's unclaimed mail. The full-inventory handling of the other give
 * commands follows: learn a recipe, else notify and possibly mail, else drop from the speaker
 * between two emotes. The unlock database then registers the item. Verify checks the arguments
 * ahead of time.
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
    public class GiveItemToPlayerIfDoesntHaveCommand : IDialogueCommandBuilder
    {
        public string Kind { get { return "giveItemToPlayerIfDoesntHave"; } }

        public IEnumerable<Timestep> Execute(string[] bits, IDialogueCommandsApi api)
        {
            var playerEntity = api.PlayerEntity;
            var speaker = api.Speaker;

            var item = DialogueCommandsManager.SpawnItem(bits, false);

            if (item == Item.NullItem)
            {
                yield break;
            }

            var recipeItem = item as RecipeItem;
            // A recipe the player already knows counts as owned, so nothing is given even if no
            // recipe item is held.
            if (recipeItem != null && playerEntity.RecipeBook.HasLearntRecipe(recipeItem.GetRecipe()))
            {
                yield break;
            }

            var quantity = 1;

            // Quantity and mailing flag are read before the ownership test and the parse results
            // are not otherwise checked here; Verify is where bad values are caught.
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

            // Any copy stops the gift: one in the inventory, a worn clothing match, or one in
            // unclaimed mail. For example, an item waiting in mail from an earlier full-inventory
            // gift means nothing new is sent.
            if (!(playerEntity.Inventory.CountNumberOf(item) == 0 && !playerEntity.Inventory.IsWearingClothingWithStack(giveStack) && !api.Speaker.GetFacade().DoesUnclaimedMailItemsContainItem(playerEntity.PlayerEntityLogic.Uid(), giveStack.Item)))
            {
                yield break;
            }

            bool dontGiveStack = false;

            // Only a stack with no room at all leaves the plain drop path.
            if (!playerEntity.PlayerEntityLogic.CanFitSomeOfStackInInventory(giveStack))
            {
                
                var recipe = giveStack.Item as RecipeItem;
                
                
                // A recipe item is learnt directly when there is no room, if a recipe book exists
                // and learning succeeds.
                if (recipe != null && playerEntity.RecipeBook != null)
                {
                    if (playerEntity.RecipeBook.TryLearnRecipe(recipe.GetRecipe()))
                    {
                        var notif = GameContext.NotificationDatabase.CreateNotificationFromCode("dornenor.notifications.recipeLearnt", playerEntity.Step, NotificationParams.CreateFromItem(recipe.GetRecipe().Result), false);
                        playerEntity.PlayerEntityLogic.ShowNotification(notif);
                        dontGiveStack = true;
                    }
                }

                // Falls through to the full-inventory notice when the item was not learnt.
                if (!dontGiveStack)
                {
                    var note = GameContext.NotificationDatabase.CreateNotificationFromCode("dornenor.notifications.inventoryFull", playerEntity.Step, NotificationParams.EmptyParams, false);
                    playerEntity.PlayerEntityLogic.ShowNotification(note);
                    if (mailItemIfFull)
                    {
                        // A quest item that the inventory can force in is dropped rather than
                        // mailed.
                        if (!(item.GetComponents().Contains<QuestItemComponent>() && playerEntity.Inventory.CanForceQuestItem()))
                        {
                            dontGiveStack = true;
                            api.AddToItemMail(giveStack);
                        }
                    }
                }
            }

            yield return speaker.GetStep() + speaker.Emote("dornenor.emote.DockItem.begin");
            // Drops at the speaker's position along its heading, between the two emote timesteps.
            if (!dontGiveStack) ServerContext.VillageDirector.UniverseFacade.SpawnDroppedItem(playerEntity, giveStack, speaker.Physics().Position, speaker.Heading().ToVector(), Vector3D.Zero, true, true);
            yield return speaker.GetStep() + speaker.Emote("dornenor.emote.DockItem.end");
            // Runs after the end emote on every path that gets this far.
            api.Speaker.GetVillage().UnlockDatabase.RegisterNewItem(item, ShippingUnlockNotificationShow.Show);
        }

        public void Verify(string[] bits, Yarn.Dialogue dialogue)
        {
            if (bits.Length < 3)
            {
                throw new Exception("Incorrect number of arguments for giveItemToPlayerIfDoesntHave. Needs: itemType, itemCode, [opt]quantity, [opt]mailItemIfFull");
            }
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
