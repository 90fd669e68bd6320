/*
 * Builds the hover caption for a merchant dock item. Outside sell mode it is just the item name.
 * Otherwise it is a price or the creative-mode free label, then the name and an optional count,
 * with out flags choosing a petal or starbit tag.
 */
using System.Text;
using Plukit.Base;
using Dornenor.Client;
using Dornenor.Core;
using Dornenor.Docks;
using Dornenor.Draw;
using Dornenor.Logic;
using Dornenor.Rendering;
using Dornenor.TileStates.Docks;
using Dornenor.Translation;

namespace Dornenor.TileStates {
	internal sealed class MerchantDockTileStateEntityPainter:DockTileStateEntityPainter {

		public MerchantDockTileStateEntityPainter(MerchantDockTileStateEntityBuilder builder) : base(builder) {
        }

		public override string GetItemTag(DockSite site, AvatarController avatar, out bool usePetalTag,
				out string icon, out bool useStarBitTag)
        {
            var languageDatabase = ClientContext.LanguageDatabase;
            var dockedItem = avatar.LookingAtDockedItem();
            icon = dockedItem.Item.Configuration.DescriptionImage;
            var sneakDown = avatar.Controller.ControlState(ControlAxis.Sneak).Down;
            var site2 = site as MerchantBuyFromSite;

            if (!site2.SellMode) {
                usePetalTag = false;
                useStarBitTag = false;
                return dockedItem.Item.GetItemTranslation(languageDatabase);
            }

            var textBuilder = new StringBuilder();
            if (avatar.IsInCreativeMode()) {
                textBuilder.Append(ClientContext.LanguageDatabase.GetTranslationString("dornenor.priceTag.freeInCreative"));
            }
            else {
                // Starbit prices ignore the stack count. With SingleBuyPrice 10 and three items
                // docked, holding sneak quotes 10 times MultiBuyCount in starbits but 30 times
                // MultiBuyCount in petals; without sneak, petals use TotalBuyPrice.
                var totalCost = site2.SellForStarbits ? (int)(sneakDown ? site2.SingleBuyPrice * Constants.MultiBuyCount : site2.SingleBuyPrice)
                : sneakDown ? site2.SingleBuyPrice * dockedItem.Count * Constants.MultiBuyCount : site2.TotalBuyPrice;
                textBuilder.Append(totalCost);
            }

            textBuilder.Append(": ");
            textBuilder.Append(dockedItem.Item.GetItemTranslation(languageDatabase));
            // Holding sneak always appends a count multiplied by MultiBuyCount, even for a single
            // item; otherwise only stacks above one show a count.
            if (sneakDown || dockedItem.Count > 1) {
                textBuilder.Append(" x");
                var itemCount = sneakDown ? dockedItem.Count * Constants.MultiBuyCount : dockedItem.Count;
                textBuilder.Append(IntegerStrings.ToString(itemCount));
            }

            // In sell mode exactly one currency tag flag is set, matching the currency the site
            // sells for.
            if (site2.SellForStarbits) {
                usePetalTag = false;
                useStarBitTag = true;
            }
            else {
				usePetalTag = true;
                useStarBitTag = false;
            }
            return textBuilder.ToString();
        }
    }
}
