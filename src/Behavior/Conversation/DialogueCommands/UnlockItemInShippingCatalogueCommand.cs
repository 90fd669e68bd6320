/*
 * Dialogue commands for the village shipping catalogue and item mail. One unlocks an item in the
 * catalogue, one stores whether an item code is unlocked, and one asks the api to mail the player
 * any undropped items. Verify for the unlock command rejects items that have no PricingComponent
 * or whose pricing says they do not appear in the catalogue.
 */
using System.Collections.Generic;
using Plukit.Base;
using Dornenor.Behavior.Unlocks;
using Dornenor.Items;
using Dornenor.Items.ItemComponents;

namespace Dornenor.Behavior.Conversation.DialogueCommands
{
    public class UnlockItemInShippingCatalogueCommand : IDialogueCommandBuilder
    {
        public string Kind { get { return "unlockItemInShippingCatalogue"; } }

        public IEnumerable<Timestep> Execute(string[] bits, IDialogueCommandsApi api)
        {
            
            var item = DialogueCommandsManager.SpawnItem(bits, false);
            if (item == Item.NullItem) //Not registered in item database, do nothing.
            {
                yield break;
            }
            // Passes ShippingUnlockNotificationShow.Always, where the give commands pass Show.
            api.Speaker.GetVillage().UnlockDatabase.RegisterNewItem(item, ShippingUnlockNotificationShow.Always);
            yield break;
        }

        public void Verify(string[] bits, Yarn.Dialogue dialogue)
        {
            if (bits.Length < 3)
            {
                throw new System.Exception("Incorrect number of arguments for unlockItemInShippingCatalogue. Needs: itemType, itemCode.");
            }

            var item = DialogueCommandsManager.SpawnItem(bits, true);

            // An item must have a PricingComponent with AppearsInCatalogue set, or verification
            // fails before the dialogue can run.
            var pricing = item.GetComponents().Get<PricingComponent>();

            if (pricing == null)
            {
                throw new System.Exception("The item " + item.GetItemCode() + " does not have a pricing component and cannot appear in the catalogue.");
            }
            
            if (!pricing.AppearsInCatalogue)
            {
                throw new System.Exception("The item " + item.GetItemCode() + " cannot appear in the catalogue.");
            }
        }
    }
    
    public class IsItemUnlockedCommand : IDialogueCommandBuilder
    {
        public string Kind { get { return "isItemUnlocked"; } }

        public IEnumerable<Timestep> Execute(string[] bits, IDialogueCommandsApi api)
        {
            // Looked up by the raw code string in bits[1]; no item is resolved.
            var result = api.Speaker.GetVillage().UnlockDatabase.IsItemUnlocked(bits[1]);
            api.SetDialogueVariable(bits[2], new Yarn.Value(result),true);
            yield break;
        }

        public void Verify(string[] bits, Yarn.Dialogue dialogue)
        {
            if (bits.Length < 3)
            {
                throw new System.Exception("Incorrect number of arguments for isItemUnlocked. Needs: itemCode, variable.");
            }
            if (!bits[2].StartsWith("$"))
            {
                throw new System.Exception("The first argument must be a variable (Starts with $). Was: " + bits[2]);
            }
        }
    }
    public class SendItemMail : IDialogueCommandBuilder
    {
        public string Kind { get { return "sendItemMail"; } }

        public IEnumerable<Timestep> Execute(string[] bits, IDialogueCommandsApi api)
        {
            // Passes only the player's uid; which items count as undropped is decided by the api.
            api.CreateItemMailForUndroppedItems(api.PlayerEntity.PlayerEntityLogic.Uid());
            yield break;
        }

        public void Verify(string[] bits, Yarn.Dialogue dialogue) {  }
    }
}
