/*
 * Implements giftItem. It takes the item the player is set to give, confirms one is in the
 * inventory, and plays a docking emote around removing it. It then raises the speaker's reputation
 * by the speaker's regard for that item.
 */
using System.Collections.Generic;
using Plukit.Base;
using Dornenor.Logic;
using Dornenor.Reputation;
using Yarn;

namespace Dornenor.Behavior.Conversation.DialogueCommands {
    public class GiftItemCommand : IDialogueCommandBuilder {
        public string Kind {
            get { return "giftItem"; }
        }

        public IEnumerable<Timestep> Execute(string[] bits, IDialogueCommandsApi api) {
            var item = api.PlayerEntity.PlayerEntityLogic.ItemToGive;
            if(ReferenceEquals(item, Items.Item.NullItem)) {
                yield break;
            }
            var stack = new ItemStack(item, 1);
            if(!api.PlayerEntity.Inventory.HasItem(stack)) {
                yield break;
            }

            var amount = (int)api.Speaker.EvaluateRegardForItem(item);
            // A regard of zero becomes 1. Other values, including negative ones, are passed on as
            // they are after the cast to int.
            if(amount == 0) {
                amount = 1;
            }

            // The item is removed between the begin and end emotes. Each yield resumes at the
            // player's current step plus the value Emote returns.
            yield return api.PlayerEntity.Step + api.PlayerEntity.PlayerEntityLogic.Emote("dornenor.emote.DockItem.begin");
            api.PlayerEntity.Inventory.RemoveItem(stack);
            yield return api.PlayerEntity.Step + api.PlayerEntity.PlayerEntityLogic.Emote("dornenor.emote.DockItem.end");

            // Reputation changes only after removal, so an early exit above leaves reputation
            // untouched.
            api.AdjustReputation(amount, ReputationSource.Gift, true);
        }

        public void Verify(string[] bits, Dialogue dialogue) {}
    }
}
