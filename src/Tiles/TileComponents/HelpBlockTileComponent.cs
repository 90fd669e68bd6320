/*
 * Stores the on-screen guide code from a tile's "onScreenGuide" entry; Validate throws when the
 * guide database cannot resolve that code.
 */
using Plukit.Base;
using System;

namespace Dornenor.Tiles.TileComponents
{
    public class HelpBlockTileComponent : ITileComponent
    {
        public string OnScreenGuideCode;

        public HelpBlockTileComponent(Blob config)
        {
            OnScreenGuideCode = config.GetString("onScreenGuide");
        }

        public void Validate()
        {
            // The found guide is discarded; only its existence is checked.
            if (!GameContext.OnScreenGuidesDatabase.TryGetGuide(OnScreenGuideCode, out _))
            {
                throw new Exception("Unable to find on screen guide with code: " + OnScreenGuideCode);
            }
        }
    }
}
