/*
 * Component factory: Kind returns "swimmable" and Instance builds a SwimmableComponent from the
 * blob.
 */
using Plukit.Base;
using Dornenor.Core;

namespace Dornenor.Tiles.TileComponents
{
    class SwimmableComponentBuilder : IComponentBuilder
    {
        public string Kind()
        {
            return "swimmable";
        }

        public object Instance(Blob config)
        {
            return new SwimmableComponent(config);
        }
    }
}
