/*
 * Dialogue commands that remove or list items in the player's inventory: by code and count, all of
 * one code, by category, the first matching stacks into numbered variables, and one item held in
 * an item variable. Each Execute finishes without yielding a timestep. The removal calls pass the
 * speaker's name along with the request.
 */
using System;
using System.Collections.Generic;
using Plukit.Base;
using Dornenor.Core;
using Dornenor.Logic;

namespace Dornenor.Behavior.Conversation.DialogueCommands
{
    public class RemovePlayerItemCommand : IDialogueCommandBuilder
    {
        public string Kind { get { return "removePlayerItem"; } }

        public IEnumerable<Timestep> Execute(string[] bits, IDialogueCommandsApi api)
        {
            var itemCode = bits[1];
            var count = 1;

            // With only a code given, one item is removed.
            if (bits.Length >= 3)
            {
                count = Int32.Parse(bits[2]);
            }

            // The speaker's name is passed along with the removal request.
            api.PlayerEntity.Inventory.RemoveItemWithCode(itemCode, count, api.Speaker.GetName());

            yield break;
        }

        public void Verify(string[] bits, Yarn.Dialogue dialogue)
        {
            if (bits.Length < 2)
            {
                throw new Exception("Incorrect number of arguments for removePlayerItem. Needs: itemCode, [opt]quantity.");
            }

            int quantity;
            if (bits.Length > 2 && !int.TryParse(bits[2], out quantity))
            {
                throw new Exception("Unable to parse the second argument as an int. Was: " + bits[2]);
            }
        }
    }

    public class RemoveAllOfPlayerItemCommand : IDialogueCommandBuilder
    {
        /// <summary>
        /// Removes every item with the code currently in the inventory.
        /// </summary>
        public string Kind { get { return "removeAllOfPlayerItem"; } } 
        
        public IEnumerable<Timestep> Execute(string[] bits, IDialogueCommandsApi api)
        {
            var itemCode = bits[1];
            // The count covers the inventory only, not mail, and that number is then removed.
            var count = api.PlayerEntity.Inventory.CountItemsWithCode(itemCode);
            
            api.PlayerEntity.Inventory.RemoveItemWithCode(itemCode, count, api.Speaker.GetName());
            
            yield break;
        }

        public void Verify(string[] bits, Yarn.Dialogue dialogue)
        {
            if (bits.Length < 2)
            {
                throw new Exception("Incorrect number of arguments for removeAllOfPlayerItem. Needs: itemCode.");
            }
        }
    }
    
    /// <summary>
    /// Same as removePlayerItem but matches a category in bits[1] instead of an item code.
    /// </summary>
    public class RemovePlayerItemWithCategoryCommand : IDialogueCommandBuilder
    {
        public string Kind { get { return "removePlayerItemWithCategory"; } }
        
        public IEnumerable<Timestep> Execute(string[] bits, IDialogueCommandsApi api)
        {
            var itemCode = bits[1];
            var count = 1;

            if (bits.Length >= 3)
            {
                count = Int32.Parse(bits[2]);
            }

            // bits[1] is treated as a category here.
            api.PlayerEntity.Inventory.RemoveItemWithCategory(itemCode, count, api.Speaker.GetName());

            yield break;
        }

        public void Verify(string[] bits, Yarn.Dialogue dialogue)
        {
            if (bits.Length < 2)
            {
                throw new Exception("Incorrect number of arguments for removePlayerItem. Needs: category, [opt]quantity.");
            }

            int quantity;
            if (bits.Length > 2 && !int.TryParse(bits[2], out quantity))
            {
                throw new Exception("Unable to parse the second argument as an int. Was: " + bits[2]);
            }
        }
    }
    
    /// <summary>
    /// Lists inventory items of a category into numbered item variables. Arguments: bits[1]
    /// category, bits[2] variable receiving the count, bits[3] variable-name prefix, bits[4]
    /// maximum.
    /// </summary>
    public class LoadFirstXItemsWithCategoryCommand : IDialogueCommandBuilder
    {
        public string Kind { get { return "loadFirstXItemsWithCategory"; } }

        public IEnumerable<Timestep> Execute(string[] bits, IDialogueCommandsApi api)
        {
            string targetPreVar = bits[3];

            var maxCount = Int32.Parse(bits[4]);
            var itemCount = 0;
            
            // Slots are scanned in index order and each matching stack fills one variable, so two
            // stacks of the same item fill two variables.
            for (int i = 0; i < Constants.InventorySize; i++)
            {
                var item = api.PlayerEntity.Inventory.GetItemStack(i);
                if (item.IsNull()) continue;
                if (item.Item.GetCategories().Contains(bits[1]))
                {
                    api.SetItemVariable(targetPreVar + itemCount.ToString(), item.Item,false);
                    itemCount++;
                    // Example: prefix "$item", max 2, matches in slots 3, 5 and 9 set $item0 and
                    // $item1, then stop. The check runs after storing, so with max 0 one match is
                    // still stored.
                    if (itemCount >= maxCount) break;
                }
            }

            // The count is written even when it is 0.
            api.SetDialogueVariable(bits[2], new Yarn.Value(itemCount),false);

            yield break;
        }

        public void Verify(string[] bits, Yarn.Dialogue dialogue)
        {
            if (bits.Length < 5)
            {
                throw new Exception("Incorrect number of arguments for loadItemBuyPrice. Needs: itemCategory, itemCountVar, itemPreVar, maxItemCount.");
            }


            int maxCount;
            if (!int.TryParse(bits[4], out maxCount))
            {
                throw new Exception("Unable to parse the second argument as an int. Was: " + bits[4]);
            }
        }
    }
    
    /// <summary>
    /// Removes a single item matching the one stored in an item variable.
    /// </summary>
    public class RemovePlayerItemInVarCommand : IDialogueCommandBuilder
    {
        public string Kind { get { return "removePlayerItemInVar"; } }
        
        public IEnumerable<Timestep> Execute(string[] bits, IDialogueCommandsApi api)
        {
            // The stack is built with quantity 1, so one item is removed per call.
            api.PlayerEntity.Inventory.RemoveItem(new ItemStack(api.GetItemVariable(bits[1]),1));
            yield break;
        }

        public void Verify(string[] bits, Yarn.Dialogue dialogue)
        {
            if (bits.Length < 2)
            {
                throw new Exception("Incorrect number of arguments for removePlayerItemInVar. Needs: itemVar.");
            }
            if (!bits[1].StartsWith("$"))
            {
                throw new Exception("The first argument must be a variable (Starts with $). Was: " + bits[1]);
            }
        }
    }
}
