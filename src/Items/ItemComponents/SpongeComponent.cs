/*
 * Reads a sponge item's soaked and dry variant codes from config when the internal "sponge"
 * builder instantiates SpongeComponent. Either code is an empty string when its key is absent.
 */
using System.Diagnostics.CodeAnalysis;
using Plukit.Base;
using Dornenor.Core;

namespace Dornenor.Items.ItemComponents
{
    internal sealed class SpongeComponentBuilder : IComponentBuilder
    {
        public string Kind()
        {
            return "sponge";
        }

        public object Instance(Blob config)
        {
            return new SpongeComponent(config);
        }
    }

    public sealed class SpongeComponent
    {
        public string SoakedVariant { get; private set; }
        public string DryVariant { get; private set; }
        public SpongeComponent(Blob config)
        {
            this.SoakedVariant = config.GetString("soakedVariant", "");
            this.DryVariant = config.GetString("dryVariant", "");
        }
    }
}
