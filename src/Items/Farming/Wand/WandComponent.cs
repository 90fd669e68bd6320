/*
 * Holds the particle and sound codes that a wand reads from its configuration blob, and registers
 * the builder that creates it under the kind wand.
 */
using Plukit.Base;
using Dornenor.Core;

namespace Dornenor.Items.Farming.Wand {
    public sealed class WandComponent {
        public WandComponent(Blob config) {
            this.Particles = config.GetString("particles");
            this.Sound = config.GetString("sound");
        }
        public string Particles;
        public string Sound;
    }

    [System.Reflection.Obfuscation(Exclude = true)]
    public sealed class WandComponentBuilder : IComponentBuilder {

        public string Kind() {
            return KindCode();
        }
        public static string KindCode() {
            return "wand";
        }
        public object Instance(Blob config) {
            return new WandComponent(config);
        }
    }
}
