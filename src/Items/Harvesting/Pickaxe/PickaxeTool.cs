/*
 * Lets an entity mine stone and break up grazable or tilled ground with a chargeable swing.
 * GenerateEffectRegion builds a region that reaches into the struck face and keeps mineable tiles
 * within the tool's strength plus grazable or tilled tiles, skipping any location holding a plant.
 * Hit splits that result between two destruction entities: one removes mineable tiles in mining
 * mode, the other replaces ground tiles with another configuration. Both queues draw on one shared
 * delay counter. TryResolveMainInteractVerb also offers a verb for ground tiles and for plants
 * whose current growth stage is mineable.
 */
using Plukit.Base;
using Dornenor.AutoTiling;
using Dornenor.Collections;
using Dornenor.Core;
using Dornenor.Destruction;
using Dornenor.EntityActions;
using Dornenor.Farming;
using Dornenor.Items.Gathering.Net;
using Dornenor.Items.ItemComponents;
using Dornenor.Logic;
using Dornenor.Tiles;
using Dornenor.Tiles.TileComponents;
using Dornenor.Rendering;

namespace Dornenor.Items.Harvesting.Pickaxe {
    internal sealed class PickaxeTool : ChargeableTool {
        private readonly PickaxeToolBuilder _builder;

        public PickaxeTool(PickaxeToolBuilder builder) : base(builder.Kind()) {
            this._builder = builder;
        }

        public override void Control(Entity entity, EntityUniverseFacade facade, ControlState main, ControlState alt) {
            if (main.DownClick) {
                entity.Logic.ActionFacade.NextAction(PickaxeEntityAction.KindCode());
            }
        }

        public override ItemRenderer FetchRenderer() {
            return this._builder.Renderer;
        }

        public override void GenerateEffectRegion(Entity entity, Vector3I location, Vector3I adjacent, Vector3D hitPoint, Vector3D position, EntityUniverseFacade universe, int charge, Vector3IMap<Tile> result) {
            var stones = Allocator.Vector3ILystAllocator.Allocate();

            // adjacent - location is the face normal pointing out of the struck tile; the first
            // region uses it as the axis with the charge clamped to 0..2 as radius.
            TileProcessLogic.TileEffectRegionRelativeRadius3D(hitPoint, position, location, adjacent - location, Plukit.Base.Extensions.Clamp(charge, 0, 2), stones);
            if (charge >= 3) {
                // Charge 3 or more adds two radius-2 layers further into the face. Hitting (5,5,5)
                // from (5,6,5) gives normal (0,1,0), so the extra layers centre on (5,4,5) and
                // (5,3,5).
                TileProcessLogic.TileEffectRegionRelativeRadius3D(hitPoint - (adjacent - location).ToVector3D(), position, location - (adjacent - location), adjacent - location, 2, stones);
                TileProcessLogic.TileEffectRegionRelativeRadius3D(hitPoint - (adjacent - location).ToVector3D() * 2.0, position, location - (adjacent - location) * 2, adjacent - location, 2, stones);
            }
            for (var j = 0; j < stones.Count; j++) {
                Tile tile;
                Vector3I actualLocation;
                if (!universe.FindReadCompoundTileCore(stones[j], TileAccessFlags.None, ChunkFetchKind.PlayerAction, EntityId.NullEntityId,
                    out actualLocation, out tile)) {
                    continue;
                }

                // Open tiles, and tiles that are neither mineable, grazable nor tilled, are
                // dropped before the costlier plant lookup.
                if (!IsValidTile(universe, tile)) continue;

                PlantConfiguration plantConfiguration;
                Tile plantLocation;
                // Any location where the farming database finds a plant is left alone.
                if (GameContext.FarmingDatabase.TryGetPlant(actualLocation, universe, ChunkFetchKind.PlayerAction, EntityId.NullEntityId,
                    out plantConfiguration, out plantLocation)) {
                    continue;
                }

                var mineableComponent = universe.ResolveTileComponent<MineableComponent>(tile);
                var grazableComponent = universe.ResolveTileComponent<GrazableComponent>(tile);
                // A mineable tile needs enough strength; a non-mineable tile stays only if it is
                // grazable or tilled.
                if (mineableComponent != null) {
                    if (mineableComponent.StrengthRequired() > this.Strength()) continue;
                } else if (grazableComponent == null && !GameContext.FarmingDatabase.IsMaterialTilled(tile.Configuration)) {
                    continue;
                }

                result[actualLocation] = tile;
            }

            stones.Clear();
            Allocator.Vector3ILystAllocator.Release(ref stones);
        }

        public override void Hit(Entity entity, EntityUniverseFacade facade, int charge) {
            Vector3I hitLocation, adjacent;
            if (!entity.Logic.ActionFacade.GetActionCookieVec3I("hitLocation", out hitLocation) || !entity.Logic.ActionFacade.GetActionCookieVec3I("hitAdjacent", out adjacent)) {
                if (!entity.Logic.ItemFacade.LookingAtTile(out hitLocation, out adjacent)) {
                    return;
                }
            }

            var result = new Vector3IMap<Tile>();

            this.GenerateEffectRegion(entity, hitLocation, adjacent, hitLocation.ToTileCenterVector3D(),
                entity.Physics.Position, facade, charge, result);

            // Separate destruction entities are kept because each holds one mode: mining for
            // mineable tiles, replace for ground tiles.
            DestructionEntityLogic destroyMinableHack = null;
            DestructionEntityLogic destroyGrazableHack = null;

            // Shared by both entities, so mined and replaced tiles interleave on one timeline,
            // each one PickaxeDelayDuration after the one before.
            var firstOffset = 0L;

            foreach (var kvp in result) {
                var mineableComponent = facade.ResolveTileComponent<MineableComponent>(kvp.Value);
                // Strength is checked again here even though GenerateEffectRegion already filtered
                // on it.
                if (mineableComponent != null) {
                    if (mineableComponent.StrengthRequired() > this.Strength()) {
                        continue;
                    }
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

                    if (destroyMinableHack == null) {
                        destroyMinableHack = DestructionEntityBuilder.Spawn(
                            entity,
                            kvp.Key,
                            facade,
                            this.Configuration.HitSound);
                        destroyMinableHack.SetMiningMode(this.Strength());
                    }

                    destroyMinableHack.EnqueueDeferredDestructionQueue(entity.Step + firstOffset, kvp.Key, kvp.Value);
                    firstOffset += Constants.PickaxeDelayDuration;
                    continue;
                }
                var grazableComponent = facade.ResolveTileComponent<GrazableComponent>(kvp.Value);
                // The replace target is fixed once, when this entity spawns: the first such tile's
                // grazable TurnsInto, or the dirt configuration for tilled ground. Later tiles on
                // this entity get that same target.
                if (grazableComponent != null || GameContext.FarmingDatabase.IsMaterialTilled(kvp.Value.Configuration)) {
                    if (destroyGrazableHack == null) {
                        destroyGrazableHack = DestructionEntityBuilder.Spawn(
                            entity,
                            kvp.Key,
                            facade,
                            this.Configuration.HitSound);

                        if (grazableComponent != null)
                            destroyGrazableHack.SetReplaceMode(grazableComponent.TurnsInto());
                        else
                            destroyGrazableHack.SetReplaceMode(
                                GameContext.TileDatabase.GetTileConfiguration("dornenor.tile.dirt.Dirt"));
                    }

                    destroyGrazableHack.EnqueueDeferredDestructionQueue(entity.Step + firstOffset, kvp.Key, kvp.Value);
                    firstOffset += Constants.PickaxeDelayDuration;
                }
            }
        }

        /// <summary>
        /// A tile is a pickaxe candidate when it is not open and is mineable, grazable or tilled.
        /// </summary>
        private static bool IsValidTile(EntityUniverseFacade facade, Tile tile) {
            return !tile.Configuration.Open
                   && (facade.ResolveTileComponent<MineableComponent>(tile) != null
                   || facade.ResolveTileComponent<GrazableComponent>(tile) != null
                   || GameContext.FarmingDatabase.IsMaterialTilled(tile.Configuration));
        }

        public override bool Same(Item item) {
            return item is PickaxeTool && base.Same(item);
        }

        public override bool HasAssociatedToolComponent(Components components) {
            return components.Contains<MineableComponent>();
        }

        public override bool TryResolveMainInteractVerb(Entity entity, EntityUniverseFacade facade, Vector3I location, TileConfiguration lookedAtTile, out string verb) {
            verb = null;
            if (lookedAtTile.CanonicalConfiguration.Unbreakable) {
                return false;
            }
            // When the looked-at configuration is not mineable, the real tile at location is read
            // so ground and plant tiles can still yield a verb.
            if(!HasAssociatedToolComponent(lookedAtTile.Components)) {
                Tile endloc;
                if(!facade.ReadTile(location, TileAccessFlags.None, ChunkFetchKind.PlayerAction, EntityId.NullEntityId, out endloc)) {
                    return false;
                }

                // A compound filler cell carries no data of its own, so the check moves to the
                // compound's core tile.
                if(endloc.Configuration.CompoundFiller) {
                    Vector3I cloc;
                    if(!facade.FindReadCompoundTileCore(location, TileAccessFlags.None, ChunkFetchKind.PlayerAction, Dornenor.Logic.EntityId.NullEntityId, out cloc, out endloc)) {
                        return false;
                    }
                }

                // Grazable or tilled ground reports the redock verb instead of the normal interact
                // verb.
                if(IsValidTile(facade, endloc)) {
                    verb = Constants.ControlHintVerbRedock;
                    return true;
                }

                if (!lookedAtTile.Components.Contains<PlantComponent>()) {
                    return false;
                }

                var plant = GameContext.PlantDatabase.GetByTile(lookedAtTile);
                // For a plant, the verb is offered only when its current growth stage carries a
                // mineable component.
                if (!HasAssociatedToolComponent(plant.GetGrowthStage(endloc).Components)) {
                    return false;
                }
            }
            verb = InteractVerb();
            return true;
        }
    }
}
