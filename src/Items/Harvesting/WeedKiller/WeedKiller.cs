/*
 * A held spray that removes scytheable tiles under the cursor. While the button is down, or on its
 * release, Control queues the weed-killer action, and KillWeeds removes a solid, non-plant
 * scytheable tile that is not caught by a net and plays a break effect. The particle source lives
 * on the item but is created lazily by the renderer through FetchRenderer, and AssignFrom marks it
 * for rebuilding.
 */
using Plukit.Base;
using Dornenor.AutoTiling;
using Dornenor.Client;
using Dornenor.Collections;
using Dornenor.Core;
using Dornenor.EntityActions;
using Dornenor.Items.Gathering.Net;
using Dornenor.Items.ItemComponents;
using Dornenor.Logic;
using Dornenor.Particles;
using Dornenor.Tiles;
using Dornenor.Rendering;

namespace Dornenor.Items.Harvesting.WeedKiller {
    public class WeedKiller : Item {
        private readonly WeedKillerBuilder _builder;
        /// <summary>
        /// The last targeted tile; the protection notice is requested only when the cursor moves to
        /// a new tile, so holding over one protected tile does not repeat it.
        /// </summary>
        private Vector3I _lastLocation;
        public ParticleSource ParticleSource;
        /// <summary>
        /// Set by the renderer once ParticleSource exists; cleared by AssignFrom to force a
        /// rebuild.
        /// </summary>
        public bool ParticleSourceReady;

        public WeedKiller(WeedKillerBuilder builder) : base(builder.Kind()) {
            this._builder = builder;
        }

        public override void Control(Entity entity, EntityUniverseFacade facade, ControlState main, ControlState alt) {
            // Acts every frame the button is held, plus the release frame.
            if (!main.Down && !main.UpClick) return;
            entity.Logic.ActionFacade.NextAction(WeedKillerEntityAction.KindCode());
        }

        public override bool Same(Item item) {
            var tool = item as WeedKiller;
            if (tool == null) return false;
            // Two weed killers count as the same only when their item codes match.
            return item.GetItemCode() == this.GetItemCode();
        }

        public override ItemRenderer FetchRenderer() {
            // Going through ReadyRenderer builds this item's particle source the first time the
            // item is drawn.
            return this._builder.Renderer.ReadyRenderer(this);
        }

        public override bool HasAssociatedToolComponent(Components components) {
            return false;
        }

        public void KillWeeds(Entity entity, EntityUniverseFacade facade) {
            Vector3I cursor, adjacent;
            if (!entity.Logic.ItemFacade.LookingAtTile(out cursor, out adjacent)) {
                return;
            }

            var accessFlags = this._lastLocation != cursor ? TileAccessFlags.CheckTotemProtection | TileAccessFlags.NotifyPlayerOnTotemProtection : TileAccessFlags.CheckTotemProtection;
            this._lastLocation = cursor;

            // Radius 0 limits the effect to the region around the cursor tile itself.
            var effected = TileProcessLogic.TileEffectRegionRadius3D(cursor.ToTileCenterVector3D(),
                entity.Physics.Position, cursor, 0);
            foreach (var location in effected) {
                if (!facade.CanRemoveTile(entity, location, accessFlags, ChunkFetchKind.PlayerAction, EntityId.NullEntityId)) {
                    continue;
                }

                Tile tile;
                Vector3I actualLocation;
                if (!facade.FindReadCompoundTileCore(location, TileAccessFlags.None, ChunkFetchKind.PlayerAction, EntityId.NullEntityId,
                    out actualLocation, out tile)) {
                    return;
                }

                if (tile.Configuration.Open) {
                    return;
                }

                if (facade.ResolveTileComponent<ScytheableComponent>(tile) == null) {
                    return;
                }
                if (GameContext.PlantDatabase.IsPlant(tile)) {
                    return;
                }
                if (NetTool.TryCatch(entity, facade, location)) {
                    return;
                }

                facade.RemoveTile(entity, location, TileAccessFlags.None, ChunkFetchKind.PlayerAction, EntityId.NullEntityId);

                // The break effect is placed at the cursor tile's centre and tinted with the
                // tile's third face colour.
                Effects.BaseEffects.BreakTileEffect(entity, tile.Configuration.DamageSoundGroup, Effects.BaseEffects.BreakParticleCode, cursor.ToTileCenterVector3D(), tile.Configuration.FaceColor[2]);
            }
        }

        public override void Update(Entity entity, Timestep step, EntityUniverseFacade entityUniverseFacade) {
        }

        /// <summary>
        /// Only the configuration is copied; the particle source is marked not ready so the
        /// renderer rebuilds it for the new configuration.
        /// </summary>
        protected override void AssignFrom(Item item) {
            var builder = (WeedKiller)item;
            this.Configuration = builder.Configuration;
            this.ParticleSourceReady = false;
        }

        public override bool PlacementTilePreview(AvatarController avatar, Entity entity, Universe universe, Vector3IMap<Tile> previews) {
            return false;
        }

        public override bool TryResolveMainInteractVerb(Entity entity, EntityUniverseFacade facade, Vector3I location, TileConfiguration lookedAtTile, out string verb) {
            verb = null;
            // The verb is offered for any scytheable tile.
            if (!lookedAtTile.Components.Contains<ScytheableComponent>()) {
                return false;
            }
            verb = InteractVerb();
            return true;
        }
    }
}
