/*
 * Wraps an item's currency worth, read from the "petalWorth" key when the "currency" builder
 * creates the component.
 */
using Plukit.Base;
using Dornenor.Core;

namespace Dornenor.Items.ItemComponents
{
    public sealed class CurrencyComponent
    {
        public int Worth { get; private set; }

        public CurrencyComponent(Blob config)
        {
            // No default is supplied, and the long from the blob is cast to int.
            this.Worth = (int)config.GetLong("petalWorth");
        }
    }

    public sealed class CurrencyComponentBuilder : IComponentBuilder
    {
        public string Kind()
        {
            return KindCode();
        }

        public static string KindCode()
        {
            return "currency";
        }

        public object Instance(Blob config)
        {
            return new CurrencyComponent(config);
        }
    }
}
