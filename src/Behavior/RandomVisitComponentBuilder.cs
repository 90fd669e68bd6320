/*
 * Builder registered under the kind "randomVisit" that creates a RandomVisitComponent from each
 * config blob passed to Instance.
 */
using Plukit.Base;
using Dornenor.Core;
namespace Dornenor.Behavior
{
    public class RandomVisitComponentBuilder : IComponentBuilder
    {
        public object Instance(Blob config)
        {
            return new RandomVisitComponent(config);
        }

        public string Kind()
        {
            return "randomVisit";
        }

    }

}
