/*
 * Registers the "ambience" component kind. Instance turns a config blob into an AmbienceComponent,
 * and FromComponent copies that component's seven values into a new AmbienceDefinition.
 */
using Plukit.Base;
using Dornenor.Core;

namespace Dornenor.Sound {
    internal class AmbienceComponentBuilder : IComponentBuilder {
        public string Kind() {
            return KindCode();
        }

        public static string KindCode() {
            return "ambience";
        }

        public object Instance(Blob config) {
            return new AmbienceComponent(config);
        }

        /// <summary>
        /// The values are passed by position, so their order has to follow the AmbienceDefinition
        /// constructor's parameters.
        /// </summary>
        public static AmbienceDefinition FromComponent(AmbienceComponent component) {
            return new AmbienceDefinition(component.Frequency,
                    component.Volume,
                    component.VolumeVariance,
                    component.FreqVariance,
                    component.PitchVariance,
                    component.Distance,
                    component.DistanceVariance);
        }
    }
}
