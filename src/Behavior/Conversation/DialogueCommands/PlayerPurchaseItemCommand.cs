/*
 * Sells one item to the player from dialogue. The item code may come from a dialogue variable, and
 * the price can be scaled by a premium multiplier. Execute resolves the item and prices it for the
 * player. It throws if the player cannot pay, otherwise deducts the money, drops one item from the
 * speaker between begin and end emotes, and registers the item with the unlock database.
 */
using System;
using System.Collections.Generic;
using Plukit.Base;
using Dornenor.Behavior.Unlocks;
using Dornenor.Items;
using Dornenor.Items.Pricing;
using Dornenor.Logic;
using Yarn;

namespace Dornenor.Behavior.Conversation.DialogueCommands
{
    public class PlayerPurchaseItemCommand : IDialogueCommandBuilder
    {
        public string Kind { get { return "playerPurchaseItem"; } }

        public IEnumerable<Timestep> Execute(string[] bits, IDialogueCommandsApi api)
        {
            var playerEntity = api.PlayerEntity;
            var speaker = api.Speaker;

            // A code starting with $ is swapped for the variable's string value, writing into the
            // shared bits array, before the item is resolved.
            if (bits[2].StartsWith("$"))
            {
                bits[2] = api.GetDialogueVariable(bits[2]).AsString;
            }

            var item = DialogueCommandsManager.SpawnItem(bits, true);
            int val = api.GetFacade().GetItemBuyPrice(playerEntity.PlayerEntityLogic,item);

            // bits[4] is the optional premium; bits[3] is the unused quantity slot.
            if (bits.Length > 4)
            {
                var premium = bits[4];
                var newVal = val * float.Parse(premium);
                val = PricingManager.ConvertToFourSigLeadingDigits(newVal);

            }


            // Failing the price check throws instead of ending quietly, and happens before any
            // money moves.
            if (!playerEntity.Inventory.CanAfford(val))
            {
                throw new Exception("Player cannot afford value");
            }
            // Money is taken before the first emote yields, so the charge is made even if the
            // sequence is not run further.
            api.PlayerEntity.Inventory.AdjustMoney(-val, false);

            yield return speaker.GetStep() + speaker.Emote("dornenor.emote.DockItem.begin");
            // Always exactly one item, whatever the quantity argument says.
            ServerContext.VillageDirector.UniverseFacade.SpawnDroppedItem(playerEntity, new ItemStack(item, 1), speaker.Physics().Position, speaker.Heading().ToVector(), Vector3D.Zero, true, true);
            yield return speaker.GetStep() + speaker.Emote("dornenor.emote.DockItem.end");
            api.Speaker.GetVillage().UnlockDatabase.RegisterNewItem(item, ShippingUnlockNotificationShow.Show);

        }

        public void Verify(string[] bits, Yarn.Dialogue dialogue)
        {
            if (bits.Length < 3)
            {
                throw new Exception("Incorrect number of arguments for playerPurchaseItem. Needs: itemType, itemCode/variable, [not used]quantity, [opt]premiumMultiplier.");
            }
            // A $ variable is only known at runtime, so the item is resolved here only for a
            // literal code.
            if (!bits[2].StartsWith("$")) DialogueCommandsManager.SpawnItem(bits, true);

            if (bits.Length > 4)
            {
                float premium;
                if (!float.TryParse(bits[4], out premium))
                {
                    throw new Exception("Unable to parse the fourth argument as an float. Was: " + bits[4]);
                }
            }
        }
    }
}
