/*
 * Draws the sell box. On top of the base dock painter, it keeps one name tag per dock site that
 * shows the site's total sell price, and it blanks the per-item tag.
 */
using System;
using System.Collections.Generic;
using Plukit.Base;
using Dornenor.Client;
using Dornenor.Core;
using Dornenor.Docks;
using Dornenor.Draw;
using Dornenor.Logic;
using Dornenor.Rendering;
using Dornenor.TileStates.Docks;

namespace Dornenor.TileStates
{
    internal sealed class MerchantSellBoxTileStateEntityPainter : DockTileStateEntityPainter
    {
        /// <summary>
        /// One name tag per dock site, kept in the same order as GetSites.
        /// </summary>
        private readonly List<KeyValuePair<NameTag, int>> _siteTags = new List<KeyValuePair<NameTag, int>>();
        private readonly string _defaultNameTagText;

        public MerchantSellBoxTileStateEntityPainter(MerchantSellBoxTileStateEntityBuilder builder) : base(builder)
        {
            this._defaultNameTagText = ClientContext.LanguageDatabase.GetTranslationString("dornenor.merchant.SellBoxDefault");
        }

        public override void BeforeRender(DeviceContext graphics, Vector3D renderOrigin, Entity entity, AvatarController avatarController, Timestep renderTimestep)
        {
            base.BeforeRender(graphics, renderOrigin, entity, avatarController, renderTimestep);
            var logic = entity.Logic as MerchantSellBoxTileStateEntityLogic;
            if (logic == null) return;
            var sites = logic.GetSites();
            // The tags are rebuilt whenever the site count changes, so tag i stays aligned with
            // site i.
            if (this._siteTags.Count != sites.Count)
            {
                this._siteTags.Clear();
                for (int index = 0; index < sites.Count; index++)
                    this._siteTags.Add(new KeyValuePair<NameTag, int>(ClientContext.NameTagRenderer.RegisterNameTag(entity.Id), -1));
            }
            for (int i = 0; i < this._siteTags.Count; i++)
            {
                // A negative price shows an empty tag; otherwise the price is formatted through
                // IntegerStrings.
                if (sites[i] is MerchantSellToSite site)
                    this._siteTags[i].Key.Setup(site.GetWorldPosition(), Constants.NameTagDefaultOffset, site.TotalSellPrice >= 0 ? IntegerStrings.ToString(site.TotalSellPrice) : "", false, true, false, false, "", "");
            }
        }

        public override string GetItemTag(DockSite site, AvatarController avatar, out bool usePetalTag, out string icon, out bool useStarBitTag)
        {
            // Gives every docked item empty text, no icon and neither a petal nor a star-bit tag.
            usePetalTag = false;
            useStarBitTag = false;
            icon = "";
            return "";
        }

        protected override void Dispose(bool disposing)
        {
            // Base cleanup runs first; the site tags are disposed only on an explicit dispose.
            base.Dispose(disposing);
            if (!disposing)
                return;
            foreach (var nameTag in this._siteTags)
                nameTag.Key.Dispose();
            this._siteTags.Clear();
        }
    }
}
