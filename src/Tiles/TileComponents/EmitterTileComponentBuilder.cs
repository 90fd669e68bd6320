/*
 * Component factory: Kind returns "emitterTile" and Instance builds an EmitterTileComponent from
 * the blob.
 */
using Plukit.Base;
using Dornenor.Core;

namespace Dornenor.Tiles.TileComponents
{
    class EmitterTileComponentBuilder : IComponentBuilder
    {
        public string Kind()
        {
            return "emitterTile";
        }

        public object Instance(Blob config)
        {
            return new EmitterTileComponent(config);
        }
    }
}
