/*
 * Reads a firework's explosion effect, flight effect and explosion linger time from its blob.
 * FireworkComponentBuilder implements IItemComponentBuilder, so Instance also receives the owning
 * BaseItemConfiguration, but only the blob is passed on.
 */
using System.Diagnostics.CodeAnalysis;
using Plukit.Base;
using Dornenor.Core;
using Dornenor.Items;

namespace Dornenor.Items.ItemComponents
{
    public sealed class FireworkComponent
    {
        public string ExplodeEffect { get; private set; }
        public string FlightEffect { get; private set; }
        public long ExplodeLingerTime { get; private set; }


        public FireworkComponent(Blob blob)
        {
            this.ExplodeEffect = blob.GetString("explodeEffect");
            this.FlightEffect = blob.GetString("flightEffect", "");
            // Defaults to -1 when "explodeLingerTime" is absent. FlightEffect likewise defaults to
            // an empty string, while ExplodeEffect has no default.
            this.ExplodeLingerTime = blob.GetLong("explodeLingerTime", -1);
        }
    }

    public sealed class FireworkComponentBuilder : IItemComponentBuilder
    {
        public string Kind()
        {
            return "firework";
        }

        [SuppressMessage("ReSharper", "SuggestBaseTypeForParameter")]
        public object Instance(BaseItemConfiguration item, Blob config)
        {
            return new FireworkComponent(config);
        }
    }
}
