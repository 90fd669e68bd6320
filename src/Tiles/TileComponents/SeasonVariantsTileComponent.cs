/*
 * Maps each of four seasons, indexed 0 to 3, to the code of another tile whose configuration
 * supplies that season's content. The constructor requires one string entry per season, keyed by
 * the name SeasonHelper gives that index, and throws on the first missing one. Codes are resolved
 * through the tile database only when a lookup is made.
 */
using System;
using System.Collections.Generic;
using Plukit.Base;
using Dornenor.Logic;

namespace Dornenor.Tiles.TileComponents
{
    public class SeasonVariantsTileComponent
    {
        private readonly string[] _variants = new string[4];

        public SeasonVariantsTileComponent(Blob config)
        {
            for (var season = 0; season < 4; season++)
            {
                // The config key is the season value's ToString name for this index, not the
                // number itself.
                var pack = SeasonHelper.FromInt(season).ToString();
                if (config.Contains(pack))
                {
                    _variants[season] = config.GetString(pack);
                }
                else
                {
                    throw new Exception("Missing seasonal variant: " + pack);
                }
            }
        }

        public TileConfiguration GetSeasonalTileConfig(int season)
        {
            // Any season outside 0..3 throws before the array is touched.
            if (season < 0 || season >= 4) throw new ArgumentException("season out of range: " + season);
            return GameContext.TileDatabase.GetTileConfiguration(_variants[season]);
        }

        public IEnumerable<TileConfiguration> GetSeasonalTileConfigs()
        {
            // Yields in season order 0 to 3; each code is resolved lazily as enumeration reaches
            // it, so an unknown code throws only at that point.
            foreach (var entry in _variants)
            {
                yield return  GameContext.TileDatabase.GetTileConfiguration(entry);
            }
        }
    }
}
