/*
 * A component with no data, created under the kind preventFestivalPlacement. Only whether an
 * item's configuration holds it can matter, and its builder ignores the blob.
 */
using Plukit.Base;
using Dornenor.Core;

namespace Dornenor.Items.ItemComponents
{
    public sealed class PreventFestivalPlacement
    {
        public PreventFestivalPlacement()
        {
        }
    }

    [System.Reflection.Obfuscation(Exclude = true)]
    internal sealed class PreventFestivalPlacementBuilder : IComponentBuilder
    {

        public string Kind()
        {
            return "preventFestivalPlacement";
        }

        public object Instance(Blob config)
        {
            return new PreventFestivalPlacement();
        }
    }
}
