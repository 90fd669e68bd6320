/*
 * Holds one item's code with its sell and buy prices, all set only by the constructor and
 * read-only afterwards.
 */
namespace Dornenor.Items.Pricing
{
    public class ItemPriceInfo
    {
        public string ItemCode { get; private set; }

        public int SellPrice { get; private set; }

        public int BuyPrice { get; private set; }

        public ItemPriceInfo(string itemCode, int sellPrice, int buyPrice)
        {
            this.ItemCode = itemCode;
            this.SellPrice = sellPrice;
            this.BuyPrice = buyPrice;
        }
    }
}
