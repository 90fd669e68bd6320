/*
 * Registers MixedSeedsComponent under the kind "mixedSeeds". Instance builds a new component from
 * each config blob passed in, and KindCode gives other code the kind string without an instance.
 */
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using Plukit.Base;
using Dornenor.Core;

namespace Dornenor.Items.ItemComponents
{
    [Obfuscation(Exclude = true)]
    [SuppressMessage("ReSharper", "SuggestBaseTypeForParameter")]
    public sealed class MixedSeedsComponentBuilder : IComponentBuilder
    {
        public string Kind()
        {
            return KindCode();
        }

        public static string KindCode()
        {
            return "mixedSeeds";
        }

        public object Instance(Blob config)
        {
            return new MixedSeedsComponent(config);
        }
    }
}
