/*
 * Reads a starbit price from an item's configuration and rejects any value that is not above zero.
 */
using System;
using Plukit.Base;
using Dornenor.Core;

namespace Dornenor.Items.ItemComponents {
    public sealed class StarbitPriceComponent {

        public float Value { get; private set; }

        public StarbitPriceComponent(Blob config) {
            // Read as a double and narrowed to float; a value of 0 or below throws, so no
            // component is created from that blob.
            this.Value = (float)config.GetDouble("value");


            if(this.Value <= 0) {
                throw new Exception("Starbits price component value must be greater than 0.");
            }
        }
    }

    [System.Reflection.Obfuscation(Exclude = true)]
    public sealed class StarbitPriceComponentBuilder : IComponentBuilder {
        public string Kind() {
            return KindCode();
        }
        public static string KindCode() {
            return "starbitPrice";
        }
        public object Instance(Blob config) {
            return new StarbitPriceComponent(config);
        }
    }
}
