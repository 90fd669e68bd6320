/*
 * Holds the particle and sound codes that a weed killer reads from its configuration blob, and
 * registers its builder under the kind weedKiller, in the same shape as the wand component.
 */
using Plukit.Base;
using Dornenor.Core;

namespace Dornenor.Items.Farming.WeedKiller {
    public sealed class WeedKillerComponent {
        public WeedKillerComponent(Blob config) {
            this.Particles = config.GetString("particles");
            this.Sound = config.GetString("sound");
        }
        public string Particles;
        public string Sound;
    }

    [System.Reflection.Obfuscation(Exclude = true)]
    public sealed class WeedKillerComponentBuilder : IComponentBuilder {

        public string Kind() {
            return KindCode();
        }
        public static string KindCode() {
            return "weedKiller";
        }
        public object Instance(Blob config) {
            return new WeedKillerComponent(config);
        }
    }
}
