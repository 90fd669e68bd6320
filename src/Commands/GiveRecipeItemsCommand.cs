/*
 * Debug command that gives the calling player the items a recipe needs, with the recipe looked up
 * from bits[1] in the recipe database. By default the recipe's Ingredients stacks go straight into
 * the inventory. When an optional third argument parses as true, each reaction step's reagents are
 * spawned as fresh item stacks from their item blobs instead. The world is marked cheated only
 * when every item was given.
 */
using System;
using Plukit.Base;
using Dornenor.Collections;
using Dornenor.Crafting;
using Dornenor.Logic;
using Dornenor.Server;

namespace Dornenor.Commands
{
    public sealed class GiveRecipeItemsCommand : ICommandBuilder
    {

        public string Kind
        {
            get { return "giveRecipeItems"; }
        }

        public string Usage
        {
            get { return "commands.giveRecipeItems.description"; }
        }

        public bool Public
        {
            get { return false; }
        }

        public string Execute(string[] bits, Blob blob, ClientServerConnection connection, ICommandsApi api, out object[] responseParams)
        {
            responseParams = new object[0];

            if (bits.Length < 2)
            {
                return "commands.invalidArgs";
            }

            // The player is found by account username through FindPlayerEntityId, not by the
            // connection's entity id.
            EntityId id = api.FindPlayerEntityId(connection.Credentials.Username);
            if (id.IsNull())
            {
                responseParams = new object[1] { connection.Credentials.Username };
                return "commands.noSuchPlayer";
            }
            Entity player;
            if (!api.TryGetEntity(id, out player))
            {
                return "commands.playerEntityNotFound";
            }

            var recipeBlob = bits[1];
            var recipe = GameContext.RecipeDatabase.GetRecipeDefinition(recipeBlob);
            // The third argument goes through bool.TryParse, so only true or false in any letter
            // case is accepted; any other value is echoed back with badArg.
            var expandIngredients = false;
            if (bits.Length > 2)
            {
                if (!bool.TryParse(bits[2], out expandIngredients))
                {
                    responseParams = new object[] { bits[2] };
                    return "commands.giveRecipeItems.badArg";
                }
            }

            if (expandIngredients)
            {
                // Each step pairs a ReactionDefinition (A) with an int (B); only A's Reagents are
                // read, and steps whose Reagents are null are skipped.
                foreach (Pair<ReactionDefinition, int> step in recipe.Steps)
                {
                    if (step.A.Reagents == null)
                    {
                        continue;
                    }
                    foreach (ReactionItemEntry reagent in step.A.Reagents)
                    {
                        ItemStack item;
                        // A spawn that throws is logged and ends the command with
                        // spawnItem.notFound; reagents given before it stay in the inventory and
                        // SetCheated is not reached.
                        try
                        {
                            item = GameContext.ItemDatabase.SpawnItemStackOrThrow(reagent.ItemBlob, null);
                        }
                        catch (Exception ex)
                        {
                            Logger.LogUnimportantException("Failed to spawn an item from command. Blob: " + reagent.ItemBlob, ex);
                            return "commands.spawnItem.notFound";
                        }
                        // A spawn that returns a null stack instead of throwing is handled like a
                        // failure, with a plain log line.
                        if (item.IsNull() || item.Equals(ItemStack.Null))
                        {
                            Logger.WriteLine("Failed to spawn an item from command. Blob: " + reagent.ItemBlob);
                            return "commands.spawnItem.notFound";
                        }
                        player.Inventory.GiveItem(item, false);
                    }
                }
            }
            else
            {
                // Without expansion, the recipe's ingredient stacks are passed to GiveItem as they
                // are, with the same false flag as the reagent branch.
                foreach (ItemStack ingredient in recipe.Ingredients)
                {
                    player.Inventory.GiveItem(ingredient, false);
                }
            }

            api.Facade().SetCheated();
            return "commands.giveRecipeItems.success";
        }
    }
}
