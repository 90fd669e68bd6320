/*
 * Registers the component kind "fishing" and builds a FishingComponent from each config blob it
 * receives.
 */
using Dornenor.Core;
using Plukit.Base;

namespace Dornenor.Gatherables
{
    public sealed class FishingComponentBuilder : IComponentBuilder
    {
        public string Kind()
        {
            return KindCode();
        }

        public static string KindCode()
        {
            return "fishing";
        }

        public object Instance(Blob config)
        {
            return new FishingComponent(config);
        }

    }
}
