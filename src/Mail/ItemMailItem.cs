/*
 * Adds item claiming on top of a definition-backed mail. The stacks come from the
 * ItemMailComponent of the mail's Definition, while the Claimed flag and the set of already
 * claimed stack indices are per-mail state saved alongside the base fields. Display reports how
 * many stacks are still waiting. Claim gives stacks to a player, so a mail can be claimed over
 * several calls when the inventory fills up. GenericItemMailItem reuses Claimed and ClaimedItems
 * with its own stack array.
 */
using System.Collections.Generic;
using Plukit.Base;
using Dornenor.Logic;
using Dornenor.Mail.MailComponents;
using Dornenor.Player;
using Dornenor.Notifications;
using Dornenor.Items;

namespace Dornenor.Mail
{
    public class ItemMailItem : MailItem
    {
        /// <summary>
        /// Becomes true only when a Claim call leaves no stack behind; after that, Claim and
        /// CheckIfUnclaimedItemsContainsItem return false.
        /// </summary>
        public bool Claimed { get;  protected set; }

        /// <summary>
        /// Indices into the component's Items array that have already been handed out; created once
        /// in the constructor and cleared on each Restore.
        /// </summary>
        public HashSet<int> ClaimedItems { get; protected set; }

        public ItemMailItem()
        {
            ClaimedItems = new HashSet<int>();
        }

        public override void Store(Blob blob)
        {
            base.Store(blob);
            blob.SetBool("claimed", Claimed);

            if (!Claimed)
            {
                // Flags are keyed by index string, one per stack of the definition's item
                // component, so Definition must be set before Store.
                for (var i = 0; i < Definition.Components.Get<ItemMailComponent>().Items.Length; i++)
                {
                    blob.FetchBlob("claimedItems").SetBool(IntegerStrings.ToString(i), ClaimedItems.Contains(i));
                }
            }
        }

        public override void Restore(MailDefinition config, Blob blob)
        {
            base.Restore(config, blob);
            Claimed = blob.GetBool("claimed", false);

            ClaimedItems.Clear();
            if (!Claimed)
            {
                // This loop relies on base.Restore, just above, having set Definition so it can
                // find the item component; the two calls must stay in this order.
                for (var i = 0; i < Definition.Components.Get<ItemMailComponent>().Items.Length; i++)
                {
                    if (blob.FetchBlob("claimedItems").GetBool(IntegerStrings.ToString(i), false))
                    {
                        ClaimedItems.Add(i);
                    }
                }
            }
        }

        public override void Display(Blob blob)
        {
            base.Display(blob);
            var itemComponent = Definition.Components.Get<ItemMailComponent>();
            if (!Claimed)
            {
                blob.SetLong("items", itemComponent.Items.Length - ClaimedItems.Count);
            }

            if (Claimed)
            {
                // A fully claimed mail swaps its read icon for the component's claimed icon.
                blob.SetString("readIcon", itemComponent.ClaimedIcon);
            }
        }

        public virtual bool Claim(PlayerEntityLogic player, EntityUniverseFacade facade)
        {
            if (Claimed) return false;

            var success = false;
            var notEnoughRoom = false;

            var itemComponent = Definition.Components.Get<ItemMailComponent>();
            for (var i = 0; i < itemComponent.Items.Length; i++)
            {
                var item = itemComponent.Items[i];
                if (ClaimedItems.Contains(i)) continue;
                // Coins are handed over even without room for the whole stack; other stacks that
                // do not fit mark notEnoughRoom and are retried on a later call.
                if (player.Inventory().CanFitAllOfStack(item))
                {
                    player.GiveItem(item, facade, false);
                    success = true;
                    ClaimedItems.Add(i);
                }
                else if (item.Item is Items.Currency.Coin)
                {
                    player.GiveItem(item, facade, false);
                    success = true;
                    ClaimedItems.Add(i);
                }
                else
                {
                    notEnoughRoom = true;
                }
            }
            // Claimed is set only when no stack was left behind; the method returns true if at
            // least one stack was given in this call.
            if (notEnoughRoom)
            {
                var note = GameContext.NotificationDatabase.CreateNotificationFromCode("dornenor.notifications.inventoryFull",
                        player.PlayerEntity.Step, NotificationParams.EmptyParams, false);
                player.ShowNotification(note);
            }
            else
            {
                Claimed = true;
            }
            return success;
        }

        public override bool Same(MailItem other)
        {
            // A mail that is not an item mail still counts as the same when both definitions exist
            // and share a code; an item mail falls through to the base code comparison.
            if (!(other is ItemMailItem)) return other.Definition != null && Definition != null  && Definition.Code == other.Definition.Code;
            return base.Same(other);
        }

        public virtual bool CheckIfUnclaimedItemsContainsItem(Dornenor.Items.Item item)
        {
            if (Claimed) return false;

            var itemComponent = Definition.Components.Get<ItemMailComponent>();

            for (var i = 0; i < itemComponent.Items.Length; i++)
            {
                var itemStack = itemComponent.Items[i];
                if (ClaimedItems.Contains(i)) continue;

                if (itemStack.Item.Same(item)) return true;
            }

            return false;
        }
        
        /// <summary>
        /// Returns the component's array itself, not a copy, so callers see the definition's stacks
        /// directly.
        /// </summary>
        public virtual ItemStack[] GetItems()
        {
            return Definition.Components.Get<ItemMailComponent>().Items;
        }
    }
}
