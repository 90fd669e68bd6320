/*
 * Lets an entity cut scytheable tiles with a chargeable swing. A down-click queues the scythe
 * action; Hit then gathers a line of tiles from the charge, keeps solid scytheable ones, drops
 * protected or net-caught tiles, and queues the rest on a single destruction entity in scythe
 * mode, one ScytheDelayDuration apart.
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

namespace Dornenor.Items.Harvesting.Scythe {
    public class ScytheTool : ChargeableTool {
        private readonly ScytheToolBuilder _builder;

        public ScytheTool(ScytheToolBuilder builder) : base(builder.Kind()) {
            this._builder = builder;
        }

        public override void Control(Entity entity, EntityUniverseFacade facade, ControlState main, ControlState alt) {
            if (main.DownClick) {
                entity.Logic.ActionFacade.NextAction(ScytheEntityAction.KindCode());
            }
        }

        public override bool Same(Item item) {
            return item is ScytheTool && base.Same(item);
        }

        public override ItemRenderer FetchRenderer() {
            return this._builder.Renderer;
        }

        public override void GenerateEffectRegion(Entity entity, Vector3I cursor, Vector3I adjacent, Vector3D hitPoint, Vector3D position, EntityUniverseFacade universe, int charge, Vector3IMap<Tile> result) {
            var grass = Allocator.Vector3ILystAllocator.Allocate();

            // Unlike the axe, the charge goes to line mode unclamped.
            TileProcessLogic.TileEffectRegionLineMode(hitPoint, position, cursor, Vector3I.Up, charge, grass);
            foreach (var location in grass) {
                Tile tile;
                Vector3I actualLocation;
                if (!universe.FindReadCompoundTileCore(location, TileAccessFlags.None, ChunkFetchKind.PlayerAction, EntityId.NullEntityId,
                    out actualLocation, out tile)) {
                    continue;
                }

                if (tile.Configuration.Open) {
                    continue;
                }

                var scytheable = universe.ResolveTileComponent<ScytheableComponent>(tile);
                // Only tiles whose scytheable component needs zero strength qualify; this tool's
                // own strength is not compared here.
                if (scytheable == null || scytheable.StrengthRequired() > 0) {
                    continue;
                }

                result[actualLocation] = tile;
            }

            grass.Clear();
            Allocator.Vector3ILystAllocator.Release(ref grass);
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

            DestructionEntityLogic destructionEntity = null;

            // Counts only queued tiles, so the nth tile fires at Step + ScytheDelayDuration * n:
            // 0, D, 2D and so on.
            var offset = 0;
            foreach (var kvp in result) {
                if (!facade.CanRemoveTile(entity,
                    kvp.Key,
                    TileAccessFlags.CheckTotemProtection | TileAccessFlags.NotifyPlayerOnTotemProtection,
                    ChunkFetchKind.PlayerAction,
                    EntityId.NullEntityId)) {
                    continue;
                }

                if (NetTool.TryCatch(entity, facade, kvp.Key)) {
                    continue;
                }

                // One destruction entity is spawned, at the first tile that passes the checks, and
                // reused for the rest.
                if (destructionEntity == null) {
                    destructionEntity = DestructionEntityBuilder.Spawn(
                        entity,
                        kvp.Key,
                        facade,
                        this.Configuration.HitSound);
                    destructionEntity.SetScytheMode(this.Strength());
                }

                destructionEntity.EnqueueDeferredDestructionQueue(entity.Step + Constants.ScytheDelayDuration * offset++, kvp.Key, kvp.Value);
            }
        }

        public override bool TryResolveMainInteractVerb(Entity entity, EntityUniverseFacade facade, Vector3I location, TileConfiguration lookedAtTile, out string verb) {
            verb = null;
            // Unbreakable tiles never offer an interact verb; other tiles use the base rule.
            if (lookedAtTile.CanonicalConfiguration.Unbreakable) {
                return false;
            }
            return base.TryResolveMainInteractVerb(entity, facade, location, lookedAtTile, out verb);
        }

        public override bool HasAssociatedToolComponent(Components components) {
            return components.Contains<ScytheableComponent>();
        }
    }
}
