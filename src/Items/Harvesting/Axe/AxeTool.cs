/*
 * Lets an entity fell wood with a chargeable swing: a down-click queues the axe action, and Hit
 * later collects the tiles around the struck point and hands them to a single destruction entity
 * for staggered removal. GenerateEffectRegion builds the candidate region from the charge and
 * keeps only solid axeable tiles within the tool's strength. Hit then drops protected tiles and
 * ones a net catches before queuing the rest.
 */
using Plukit.Base;
using Dornenor.AutoTiling;
using Dornenor.Collections;
using Dornenor.Core;
using Dornenor.Destruction;
using Dornenor.EntityActions;
using Dornenor.Items.Gathering.Net;
using Dornenor.Items.ItemComponents;
using Dornenor.Logic;
using Dornenor.Tiles;
using Dornenor.Rendering;

namespace Dornenor.Items.Harvesting.Axe {
    internal sealed class AxeTool : ChargeableTool {
        private readonly AxeToolBuilder _builder;

        public AxeTool(AxeToolBuilder builder) : base(builder.Kind()) {
            this._builder = builder;
        }

        /// <summary>
        /// Only a DownClick queues the axe action; other button states and the alt control are
        /// ignored.
        /// </summary>
        public override void Control(Entity entity, EntityUniverseFacade facade, ControlState main, ControlState alt) {
            if (main.DownClick) {
                entity.Logic.ActionFacade.NextAction(AxeEntityAction.KindCode());
            }
        }

        public override ItemRenderer FetchRenderer() {
            return this._builder.Renderer;
        }

        public override void GenerateEffectRegion(Entity entity, Vector3I cursor, Vector3I adjacent, Vector3D hitPoint,
            Vector3D position, EntityUniverseFacade universe,
            int charge, Vector3IMap<Tile> result) {
            // Borrowed from a pool and handed back at the end, so every path through this method
            // has to reach the Release call.
            var mainWood = Allocator.Vector3ILystAllocator.Allocate();

            // With no charge the region comes from line mode, with a clamped charge of 0; a
            // positive charge switches to a radius region whose size is the charge clamped to
            // 0..2, so charges 2, 3 and 5 all use radius 2.
            if (charge == 0) {
                TileProcessLogic.TileEffectRegionLineMode(hitPoint, position, cursor, Vector3I.Up,
                    Plukit.Base.Extensions.Clamp(charge, 0, 2),
                    1, 2, mainWood);
            } else {
                TileProcessLogic.TileEffectRegionRelativeRadius3D(hitPoint, position, cursor, Vector3I.Up,
                Plukit.Base.Extensions.Clamp(charge, 0, 2), mainWood);
                // Charge 3 or more adds two more radius-2 regions one tile above and one below the
                // cursor, giving a three-layer vertical block.
                if (charge >= 3) {
                    TileProcessLogic.TileEffectRegionRelativeRadius3D(hitPoint + Vector3D.UnitY, position, cursor + Vector3I.UnitY,
                        Vector3I.Up, 2, mainWood);
                    TileProcessLogic.TileEffectRegionRelativeRadius3D(hitPoint - Vector3D.UnitY, position, cursor + Vector3I.AntiUnitY,
                        Vector3I.Up, 2, mainWood);
                }
            }

            foreach (var location in mainWood) {
                Tile tile;
                Vector3I actualLocation;
                // Locations resolve to a compound tile's core, so cells of one large tile collapse
                // onto a single key in result.
                if (!universe.FindReadCompoundTileCore(location, TileAccessFlags.None, ChunkFetchKind.PlayerAction, EntityId.NullEntityId,
                    out actualLocation, out tile)) {
                    continue;
                }

                if (tile.Configuration.Open) {
                    continue;
                }

                var axeable = universe.ResolveTileComponent<AxeableComponent>(tile);
                // Tiles with no axeable component, or needing more strength than this tool has,
                // are skipped; equal strength is enough.
                if (axeable == null || axeable.StrengthRequired() > this.Strength()) {
                    continue;
                }

                result[actualLocation] = tile;
            }

            mainWood.Clear();
            Allocator.Vector3ILystAllocator.Release(ref mainWood);
        }

        public override void Hit(Entity entity, EntityUniverseFacade facade, int charge) {
            Vector3I hitLocation, adjacent;
            // Prefer the target stored when the action began; if either cookie is missing, use
            // where the entity looks now, and stop if it looks at no tile.
            if(!entity.Logic.ActionFacade.GetActionCookieVec3I("hitLocation", out hitLocation) || !entity.Logic.ActionFacade.GetActionCookieVec3I("hitAdjacent", out adjacent)) {
                if(!entity.Logic.ItemFacade.LookingAtTile(out hitLocation, out adjacent)) {
                    return;
                }
            }

            var result = new Vector3IMap<Tile>();

            this.GenerateEffectRegion(entity, hitLocation, adjacent, hitLocation.ToTileCenterVector3D(),
                entity.Physics.Position, facade, charge, result);

            // Each queued tile fires one AxeDelayDuration after the previous one: with a delay of
            // 4, three tiles fire at Step, Step+4 and Step+8. Skipped tiles do not advance the
            // offset.
            var firstOffset = 0L;
            DestructionEntityLogic destructionEntity = null;
            foreach (var kvp in result) {
                if (!facade.CanRemoveTile(entity, kvp.Key,
                    TileAccessFlags.CheckTotemProtection | TileAccessFlags.NotifyPlayerOnTotemProtection,
                    ChunkFetchKind.PlayerAction, EntityId.NullEntityId)) {
                    continue;
                }

                if (NetTool.TryCatch(entity, facade, kvp.Key)) {
                    continue;
                }

                // One destruction entity is spawned, at the first tile that passes the checks, and
                // set to axe mode with this tool's strength; all later tiles queue on it.
                if (destructionEntity == null) {
                    destructionEntity = DestructionEntityBuilder.Spawn(
                        entity,
                        kvp.Key,
                        facade,
                        this.Configuration.HitSound);
                    destructionEntity.SetAxeMode(this.Strength());
                }

                destructionEntity.EnqueueDeferredDestructionQueue(entity.Step + firstOffset, kvp.Key, kvp.Value);
                firstOffset += Constants.AxeDelayDuration;
            }
        }

        public override bool TryResolveMainInteractVerb(Entity entity, EntityUniverseFacade facade, Vector3I location, TileConfiguration lookedAtTile, out string verb) {
            verb = null;
            if (lookedAtTile.CanonicalConfiguration.Unbreakable) {
                return false;
            }
            return base.TryResolveMainInteractVerb(entity, facade, location, lookedAtTile, out verb);
        }

        public override bool Same(Item item) {
            return item is AxeTool && base.Same(item);
        }

        public override bool HasAssociatedToolComponent(Components components) {
            return components.Contains<AxeableComponent>();
        }
    }
}
