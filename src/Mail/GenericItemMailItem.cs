/*
 * Holds an item mail whose stacks, sender and id live in the mail itself rather than in a mail
 * definition. Restore never sets Definition, so every override here reads the private fields
 * instead. Store and Restore round-trip these fields, together with the claim state inherited from
 * ItemMailItem, through a blob. Claim hands unclaimed stacks to a player and records their indices
 * in ClaimedItems, which Display and CheckIfUnclaimedItemsContainsItem then skip. Same treats two
 * such mails as equal when sender and id match, whatever their items.
 */
using Plukit.Base;
using Dornenor.Core;
using Dornenor.Logic;
using Dornenor.Notifications;
using Dornenor.Player;

namespace Dornenor.Mail
{
    public class GenericItemMailItem : ItemMailItem
    {
        /// <summary>
        /// Translation key for the sender; Display passes it through the language database.
        /// </summary>
        private string _sender;
        /// <summary>
        /// Compared together with the sender in Same to decide whether two generic item mails are
        /// the same mail.
        /// </summary>
        private string _id;
        /// <summary>
        /// Set only by Restore; Store, Claim and the queries all dereference it.
        /// </summary>
        private ItemStack[] _items;
        
        public override void Store(Blob blob)
        {
            // An empty code makes MailDatabase.CreateMail skip the definition lookup and choose
            // the builder by the kind written next.
            blob.SetString("code", "");
            blob.SetBool("claimed", Claimed);
            blob.SetString("kind", Kind());
            blob.SetBool("read", Read);
            blob.SetString("sender", _sender);
            blob.SetString("id", _id);

            var itemBlob = blob.FetchBlob("items");
            for (var i = 0; i < _items.Length; i++)
            {
                _items[i].Store(itemBlob.FetchBlob(IntegerStrings.ToString(i)));
            }
            
            // Pads the items blob up to Constants.MaxItemsPerMail with null items. With 2 stacks
            // and a limit of 5, slots 2 to 4 hold null items. Restore reads only indices below the
            // stored count, so the padding is not loaded back.
            for (var i = _items.Length; i < Constants.MaxItemsPerMail; i++)
            {
                Dornenor.Items.Item.NullItem.Store(itemBlob.FetchBlob(IntegerStrings.ToString(i)));
            }

            blob.SetLong("count", _items.Length);

            // Per-index claim flags are written only while the mail is unclaimed; once Claimed is
            // true, Restore leaves ClaimedItems empty.
            if (!Claimed)
            {
                for (var i = 0; i < _items.Length; i++)
                {
                    blob.FetchBlob("claimedItems").SetBool(IntegerStrings.ToString(i), ClaimedItems.Contains(i));
                }
            }
        }

        public override void Restore(MailDefinition config, Blob blob)
        {
            Claimed = blob.GetBool("claimed", false);
            Read = blob.GetBool("read", false);
            _sender = blob.GetString("sender", "");
            _id = blob.GetString("id", "");
            // The number of stacks comes from the stored count field, not from the number of
            // sub-blobs, which also include the padding.
            var count = blob.GetLong("count", 0);
            var itemBlob = blob.FetchBlob("items");
            _items = new ItemStack[count];
            for (var i = 0; i < count; i++)
            {
               _items[i] = GameContext.ItemDatabase.SpawnItemStack(itemBlob.GetBlob(IntegerStrings.ToString(i)), null);   
            }

            // Cleared before reloading so an instance restored a second time keeps no claim flags
            // from its earlier contents.
            ClaimedItems.Clear();
            if (!Claimed)
            {
                for (var i = 0; i < _items.Length; i++)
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
            blob.SetString("sender", ClientContext.LanguageDatabase.GetTranslationString(_sender));
            blob.SetString("subject", ClientContext.LanguageDatabase.GetTranslationString("dornenor.mail.genericItemMail.subject"));
            blob.SetBool("read", Read);
            blob.SetString("body", ClientContext.LanguageDatabase.GetTranslationString("dornenor.mail.genericItemMail"));
            blob.SetString("icon", "dornenor/ui/image/Mail/LetterIconPresent.png");
            blob.SetString("readIcon", "dornenor/ui/image/Mail/LetterIconOpenPresent.png");

            if (!Claimed)
            {
                // Shows how many stacks are still waiting; 3 stacks with indices 0 and 2 claimed
                // gives 1.
                blob.SetLong("items", _items.Length - ClaimedItems.Count);
            }

            if (Claimed)
            {
                blob.SetString("readIcon", "dornenor/ui/image/Mail/LetterIconOpen.png");
            }
        }

        public override bool Claim(PlayerEntityLogic player, EntityUniverseFacade facade)
        {
            if (Claimed) return false;

            var success = false;
            var notEnoughRoom = false;

            // Each unclaimed stack is given only if the inventory can take all of it. Coins are
            // the exception and are given regardless of room. Any other stack that does not fit
            // sets notEnoughRoom and stays unclaimed for a later call.
            for (var i = 0; i < _items.Length; i++)
            {
                var item = _items[i];
                if (ClaimedItems.Contains(i)) continue;
                if (player.Inventory().CanFitAllOfStack(item))
                {
                    player.GiveItem(item, facade, false);
                    success = true;
                    ClaimedItems.Add(i);
                }
                else if (item.Item is Items.Currency.Coin)
                {
                    player.GiveItem(item, facade,false);
                    success = true;
                    ClaimedItems.Add(i);
                }
                else
                {
                    notEnoughRoom = true;
                }
            }
            // While any stack is left behind, the mail stays unclaimed and the player sees the
            // inventory-full notification; only a pass that leaves nothing behind sets Claimed.
            // The result is true when at least one stack was given in this call. For example, 3
            // stacks of which 2 fit return true and store indices 0 and 1, and the next call
            // retries only index 2.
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
            // Any other mail type, including plain item mails, is never the same as a generic item
            // mail.
            if (!(other is GenericItemMailItem otherGen)) return false;
            if (otherGen._sender != _sender) return false;

            return otherGen._id == _id;
        }

        public override bool CheckIfUnclaimedItemsContainsItem(Items.Item item)
        {
            if (Claimed) return false;

            for (var i = 0; i < _items.Length; i++)
            {
                var itemStack = _items[i];
                if (ClaimedItems.Contains(i)) continue;

                // Matches on item identity through Item.Same, not on stack size.
                if (itemStack.Item.Same(item)) return true;
            }

            return false;
        }

        public override string Kind()
        {
            return "dornenor.mail.generic.item";
        }

        public override ItemStack[] GetItems()
        {
            return _items;
        }
    }
}
