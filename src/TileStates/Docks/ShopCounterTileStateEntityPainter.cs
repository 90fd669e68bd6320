/*
 * Builds the floating tag for a shop counter site. Outside sell mode the tag is only the item
 * name. In sell mode it holds a price (or the free-in-creative text), the name and sometimes a
 * count. The out flags tell the caller whether to show the starbit tag or the petal tag. Holding
 * sneak previews a multi-buy of Constants.MultiBuyCount times the docked amount.
 */
using Plukit.Base;
using Dornenor.Behavior;
using Dornenor.Client;
using Dornenor.Core;
using Dornenor.Docks;
using Dornenor.Logic;
using System.Text;

namespace Dornenor.TileStates.Docks
{
    internal sealed class ShopCounterTileStateEntityPainter : DockTileStateEntityPainter
    {
        public ShopCounterTileStateEntityPainter(ShopCounterTileStateEntityBuilder builder) : base(builder) 
        {
        }

		public override string GetItemTag(DockSite site, AvatarController avatar, out bool usePetalTag, out string icon, out bool useStarBitTag)
		{
			var languageDatabase = ClientContext.LanguageDatabase;
			ItemStack itemStack = avatar.LookingAtDockedItem();
			icon = itemStack.Item.Configuration.DescriptionImage;

			var sneaking = avatar.Controller.ControlState(ControlAxis.Sneak).Down;

			MerchantBuyFromSite merchantSite = site as MerchantBuyFromSite;
			if (!merchantSite.SellMode)
			{
				usePetalTag = false;
				useStarBitTag = false;
				return itemStack.Item.GetItemTranslation(languageDatabase);
			}

			StringBuilder msgBuilder = new StringBuilder();

			if (avatar.IsInCreativeMode())
			{
				msgBuilder.Append(ClientContext.LanguageDatabase.GetTranslationString("dornenor.priceTag.freeInCreative"));
			}
			else
			{
				int buyPrice;
				if (merchantSite.SellForStarbits)
					buyPrice = sneaking ? merchantSite.SingleBuyPrice * Constants.MultiBuyCount : merchantSite.SingleBuyPrice;
				else
					buyPrice = sneaking ? merchantSite.SingleBuyPrice * itemStack.Count * Constants.MultiBuyCount : merchantSite.TotalBuyPrice;
				msgBuilder.Append(buyPrice);
			}

			msgBuilder.Append(": ");
			msgBuilder.Append(itemStack.Item.GetItemTranslation(languageDatabase));
			//The amount is shown when the player is sneaking
			//or when more than one item is docked
			if (sneaking || itemStack.Count > 1)
			{
				msgBuilder.Append(" x");
				int amount = sneaking ? itemStack.Count * Constants.MultiBuyCount : itemStack.Count;
				msgBuilder.Append(IntegerStrings.ToString(amount));
			}

			// Coin sites use the petal tag, and starbit sites use the starbit tag.
			if (merchantSite.SellForStarbits)
			{
				usePetalTag = false;
				useStarBitTag = true;
			}
			else
			{
				usePetalTag = true;
				useStarBitTag = false;
			}

			return msgBuilder.ToString();
		}
	}
}
