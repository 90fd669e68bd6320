/*
 * Builds mail items, reusing a spare PhysicalMailItem when one is offered. It also turns a
 * MailItem into an inventory item addressed to a receiver.
 */
using Plukit.Base;
using Dornenor.Logic;
using Dornenor.Mail;

namespace Dornenor.Items
{
    internal sealed class PhysicalMailItemBuilder : IItemBuilder
    {
        public ItemRenderer Renderer { get; private set; }

        public void Load()
        {
            Renderer = new ItemRenderer();
        }


        public Item Build(Blob blob, ItemConfiguration config, Item spare)
        {
            if (spare is PhysicalMailItem)
            {
                ((PhysicalMailItem)spare).Restore(config, blob);
                return spare;
            }

            return new PhysicalMailItem(this, config, blob);
        }

        public string Kind()
        {
            return "dornenor.item.Mail";
        }
        
        public void Dispose()
        {

        }

        /// <summary>
        /// Fills a temporary blob with the mail tool code, the receiver uid and the stored mail. It
        /// spawns the item from that blob through the item database with no spare, then returns the
        /// blob to its allocator before handing back the item.
        /// </summary>
        public static Item FromMail(MailItem mail, string uid)
        {
            var blob = BlobAllocator.Blob(true);
            blob.SetString("code", "dornenor.item.tool.Mail");
            blob.SetString("receiver", uid);
            mail.Store(blob.FetchBlob("mail"));
            var item = GameContext.ItemDatabase.SpawnItem(blob, null);
            Blob.Deallocate(ref blob);
            return item;
        }
    }
}
