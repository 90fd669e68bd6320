/*
 * Component factory: Kind returns "helpBlock" and Instance builds a HelpBlockTileComponent from
 * the blob.
 */
using Plukit.Base;
using Dornenor.Core;

namespace Dornenor.Tiles.TileComponents
{
    public class HelpBlockTileComponentBuilder : IComponentBuilder
    {
        public string Kind()
        {
            return "helpBlock";
        }

        public object Instance(Blob config)
        {
            return new HelpBlockTileComponent(config);
        }
    }
}
