/*
 * Component factory: Kind returns "frameAnimatedTile" and Instance builds a
 * FrameAnimatedTileComponent from the blob.
 */
using Plukit.Base;
using Dornenor.Core;

namespace Dornenor.Tiles.TileComponents
{
    class FrameAnimatedTileComponentBuilder : IComponentBuilder
    {
        public string Kind()
        {
            return "frameAnimatedTile";
        }

        public object Instance(Blob config)
        {
            return new FrameAnimatedTileComponent(config);
        }
    }
}
