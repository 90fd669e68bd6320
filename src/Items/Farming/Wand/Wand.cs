/*
 * Defines the wand item, which needs a wand component in its configuration. When the main control
 * is held or released, it queues the wand entity action. Its renderer comes from the builder and
 * is readied for this wand on every fetch.
 */
using System;
using Plukit.Base;
using Dornenor.Client;
using Dornenor.Collections;
using Dornenor.EntityActions;
using Dornenor.Logic;
using Dornenor.Tiles;

namespace Dornenor.Items.Farming.Wand {
    internal sealed class Wand : Item {
        internal readonly WandBuilder Builder;

        public Wand(WandBuilder builder) : base(builder.Kind()) {
            Builder = builder;
        }

        /// <summary>
        /// Runs the base restore first so Configuration is set, then throws when the wand component
        /// is missing, so a wand without that component can be neither built nor restored.
        /// </summary>
        public override void Restore(ItemConfiguration configuration, Blob blob) {
            base.Restore(configuration, blob);

            if (this.Configuration.Components.GetOrDefault<WandComponent>() == null) {
                throw new Exception("The wand: " + Configuration.Code + ", does not have a \"Wand\" component.");
            }
        }

        public override void Control(Entity entity, EntityUniverseFacade facade, ControlState main, ControlState alt) {
            if (main.Down || main.UpClick) {
                entity.Logic.ActionFacade.NextAction(WandEntityAction.KindCode());
            }
        }

        public override ItemRenderer FetchRenderer() {
            return Builder.Renderer.ReadyRenderer(this);
        }

        public override void Update(Entity entity, Timestep step, EntityUniverseFacade entityUniverseFacade) {
        }

        public override bool PlacementTilePreview(AvatarController avatar, Entity entity, Universe universe, Vector3IMap<Tile> previews) {
            return false;
        }

        protected override void AssignFrom(Item item) {
            var bucket = (Wand)item;
            Configuration = bucket.Configuration;
        }

        /// <summary>
        /// Any two wands with the same item code are treated as the same item.
        /// </summary>
        public override bool Same(Item item) {
            return item is Wand && item.GetItemCode() == this.GetItemCode();
        }

        public override bool HasAssociatedToolComponent(Components components) {
            return false;
        }
    }
}
