/*
 * Builds wands: a null configuration throws, and a spare Wand is reused by restoring it. Otherwise
 * a new Wand is created and then restored, because its constructor does not restore. Load creates
 * the wand renderer that all wands from this builder share.
 */
using System;
using Plukit.Base;
using Dornenor.Core;

namespace Dornenor.Items.Farming.Wand {
    internal sealed class WandBuilder : IItemBuilder {
        public ItemRenderer Renderer { get; private set; }

        public void Dispose() {

        }
        public void Load() {
            Renderer = new WandRenderer();
        }
        public Item Build(Blob blob, ItemConfiguration config, Item spare) {
            if (config == null) {
                throw new Exception("Wand failed to build");
            }

            var purpose = spare as Wand;
            if (purpose != null) {
                purpose.Restore(config, blob);
                return spare;
            }

            var skillbook = new Wand(this);
            skillbook.Restore(config, blob);
            return skillbook;
        }
        public string Kind() {
            return KindCode;
        }

        /// <summary>
        /// Kind returns this constant, and the Wand constructor passes it to its base.
        /// </summary>
        public const string KindCode = "dornenor.item.Wand";
    }
}
