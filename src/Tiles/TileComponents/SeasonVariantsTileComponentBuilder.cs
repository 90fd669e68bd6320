/*
 * Component factory: Kind returns "seasonVariants" and Instance builds a
 * SeasonVariantsTileComponent from the blob.
 */
using Plukit.Base;
using Dornenor.Core;

namespace Dornenor.Tiles.TileComponents
{
    class SeasonVariantsTileComponentBuilder : IComponentBuilder
    {
        public string Kind()
        {
            return "seasonVariants";
        }

        public object Instance(Blob config)
        {
            return new SeasonVariantsTileComponent(config);
        }
    }
}
