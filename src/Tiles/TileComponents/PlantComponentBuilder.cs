/*
 * Component factory: Kind returns "plant" and Instance builds a PlantComponent from the blob.
 */
using Plukit.Base;
using Dornenor.Core;

namespace Dornenor.Tiles.TileComponents
{
    class PlantComponentBuilder : IComponentBuilder
    {
        public string Kind()
        {
            return "plant";
        }

        public object Instance(Blob config)
        {
            return new PlantComponent(config);
        }
    }
}
