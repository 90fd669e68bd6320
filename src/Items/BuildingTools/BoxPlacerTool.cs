/*
 * Fills a cuboid of tiles between two corners the player clicks, using the tile found at the first
 * corner. Main-click clicks step through a small state machine held in the stage field, and the
 * second click runs the box placement. An alt click queues the settings action and stores the
 * inventory. PlaceBox loops over the box, solid or just its shell, and calls PlaceTile for each
 * cell. PlaceTile picks a variant and places the tile, replacing existing tiles only in
 * destructive mode. Store and Restore save just the two mode flags, and AssignFrom also copies the
 * corner progress.
 */
using Plukit.Base;
using Dornenor.Client;
using Dornenor.Collections;
using Dornenor.Core;
using Dornenor.EntityActions;
using Dornenor.Logic;
using Dornenor.Tiles;

namespace Dornenor.Items.BuildingTools
{
    internal sealed class BoxPlacerTool : Item
    {
        private readonly BoxPlacerToolBuilder _builder;

        /// <summary>
        /// Corners are set by successive clicks. pointOne and originalTile are captured on the
        /// first click, pointTwo on the second.
        /// </summary>
        private Vector3I pointOne;
        private Vector3I pointTwo;
        private Tile originalTile;

        public bool destructiveMode = false;
        public bool hollowMode = true;

        /// <summary>
        /// -1 means no corner is chosen yet, 0 means the first corner is chosen, and 1 is only a
        /// brief state before placement resets it to -1.
        /// </summary>
        private int stage = -1;

        public BoxPlacerTool(BoxPlacerToolBuilder builder, ItemConfiguration config, Blob blob) : base(BoxPlacerToolBuilder.KindCode)
        {
            _builder = builder;
            Restore(config, blob);
        }

        public override void Update(Entity entity, Timestep step, EntityUniverseFacade entityUniverseFacade)
        {
        }

        public override void Control(Entity entity, EntityUniverseFacade facade, ControlState main, ControlState alt)
        {
            if (main.DownClick)
            {
                Vector3I location;
                Vector3I normal;

                // A click that isn't aimed at a tile leaves stage and corners unchanged.
                if (entity.Logic.ItemFacade.LookingAtTile(out location, out normal))
                {
                    switch(stage)
                    {
                        case -1:
                            pointOne = location;
                            stage = 0;

                            // The tile at the first corner becomes the material for the whole box.
                            facade.ReadTile(location, TileAccessFlags.None, ChunkFetchKind.PlayerAction, EntityId.NullEntityId, out originalTile);

                            break;
                        case 0:
                            pointTwo = location;
                            stage = 1;
                            break;
                    }
                    if (stage == 1)
                    {
                        Tile tile;
                        // Placement runs only if the second corner's tile can be read. The box is
                        // filled with originalTile, not with the tile read here.
                        if (facade.ReadTile(location, TileAccessFlags.None, ChunkFetchKind.PlayerAction,
                            EntityId.NullEntityId,
                            out tile))
                        {
                            PlaceBox(pointOne, pointTwo, originalTile, facade, entity);
                        }
                        // Reset after every second click, whether or not the box was placed, so
                        // the next click starts a new box.
                        stage = -1;
                    }
                    
                }
            }

            if (alt.DownClick)
            {
                // Queues the settings action, which presumably changes the modes through
                // UpdateSettings. It then marks the item store as needing storage and stores the
                // inventory.
                entity.Logic.ActionFacade.NextAction(SetBoxPlacerSettingsEntityAction.KindCode());
                entity.Inventory.ItemStoreNeedsStorage();
                entity.Inventory.Store();
            }
        }

        public void UpdateSettings(bool destructive, bool hollow)
        {
            destructiveMode = destructive;
            hollowMode = hollow;
        }

        /// <summary>
        /// The corners are normalised into min and max per axis, so the clicks can come in any
        /// order. Both bounds are inclusive: corners (0,0,0) and (2,1,0) cover 3×2×1 = 6 cells.
        /// </summary>
        private void PlaceBox(Vector3I cornerOne, Vector3I cornerTwo, Tile t, EntityUniverseFacade facade, Entity e)
        {
            int xMin = GetMin(cornerOne.X, cornerTwo.X);
            int yMin = GetMin(cornerOne.Y, cornerTwo.Y);
            int zMin = GetMin(cornerOne.Z, cornerTwo.Z);
            int xMax = GetMax(cornerOne.X, cornerTwo.X);
            int yMax = GetMax(cornerOne.Y, cornerTwo.Y);
            int zMax = GetMax(cornerOne.Z, cornerTwo.Z);

            // Solid mode places every cell in the inclusive range.
            if (!hollowMode)
            {
                for (int x = xMin; x <= xMax; x++)
                {
                    for (int y = yMin; y <= yMax; y++)
                    {
                        for (int z = zMin; z <= zMax; z++)
                        {
                            Vector3I position = new Vector3I(x, y, z);
                            PlaceTile(t, position, facade, e);
                        }
                    }
                }
            }
            else
            {
                for (int x = xMin; x <= xMax; x++)
                {
                    for (int y = yMin; y <= yMax; y++)
                    {
                        for (int z = zMin; z <= zMax; z++)
                        {
                            // Hollow mode places only cells lying on at least one face of the box.
                            // For corners (0,0,0) and (2,2,2), all 27 cells are visited and only
                            // the centre (1,1,1) is skipped.
                            if(x == xMin || x == xMax || y == yMin || y == yMax || z == zMin || z == zMax
                                || z == zMax)
                            {
                                Vector3I position = new Vector3I(x, y, z);
                                PlaceTile(t, position, facade, e);
                            }
                        }
                    }
                }
            }
        }

        private int GetMin(int first, int second)
        {
            if (first < second)
                return first;
            return second;
        }

        private int GetMax(int first, int second)
        {
            if (first > second)
                return first;
            return second;
        }


        /// <summary>
        /// The variant seed is the offset from the player to the cell, scaled by 10 and rounded.
        /// For a cell at (5,2,0) with the player at (3.5,2,0), that gives (15,0,0). The seed is
        /// hashed into 0–65535 and masked to a valid placement variant, so the same offset always
        /// gives the same variant. The variant is then adjusted for neighbouring tiles.
        /// </summary>
        public void PlaceTile(Tile t, Vector3I position, EntityUniverseFacade facade, Entity entity)
        {
            Vector3I seed = Vector3I.Round((position.ToVector3D() - entity.Physics.Position) * 10d);
            uint variant = t.Configuration.MaskPlacementVariant(
                (uint)DeterministicRandom.BadRandom(DeterministicRandom.BuildBadHash(seed.X, seed.Y, seed.Z), 0, 65535));

            variant = t.Configuration.UpdateVariantWithNeighbours(variant, facade, position, ChunkFetchKind.DestructionEntity, EntityId.NullEntityId);

            Tile tileToPlace = t.Configuration.MakeTile(variant);

            // Empty cells are placed directly. Occupied or blocked cells are changed only in
            // destructive mode, and only when totem protection allows removal, in which case the
            // player is notified.
            if (!facade.CanServerPlaceTile(position, tileToPlace, TileAccessFlags.None, ChunkFetchKind.PlayerAction, EntityId.NullEntityId))
            {
                if(destructiveMode)
                {
                    if (
                    facade.CanRemoveTile(entity, position, TileAccessFlags.CheckTotemProtection | TileAccessFlags.NotifyPlayerOnTotemProtection, ChunkFetchKind.PlayerAction, EntityId.NullEntityId))
                    {
                        // The old tile is removed before the new one is placed, because the
                        // placement check above has just failed for this cell.
                        facade.RemoveTile(entity, position, TileAccessFlags.None, ChunkFetchKind.PlayerAction, EntityId.NullEntityId);
                        facade.ServerPlaceTile(position, tileToPlace, TileAccessFlags.None, ChunkFetchKind.PlayerAction, EntityId.NullEntityId);
                    }
                }
            }
            else
            {
                facade.ServerPlaceTile(position, tileToPlace, TileAccessFlags.None, ChunkFetchKind.PlayerAction, EntityId.NullEntityId);
            }
        }

        public override void Store(Blob blob)
        {
            base.Store(blob);
            blob.SetBool("destructive", destructiveMode);
            blob.SetBool("hollow", hollowMode);
        }

        /// <summary>
        /// Restore sets only the configuration and the two modes, with destructive defaulting to
        /// false and hollow to true. Corner progress and stage are left as they are.
        /// </summary>
        public override void Restore(ItemConfiguration configuration, Blob blob)
        {
            Configuration = configuration;
            destructiveMode = blob.GetBool("destructive", false);
            hollowMode = blob.GetBool("hollow", true);
        }

        /// <summary>
        /// Unlike Store and Restore, this copies the in-progress corners, original tile and stage,
        /// so a half-made selection carries over.
        /// </summary>
        protected override void AssignFrom(Item item)
        {
            var boxPlacerTool = (BoxPlacerTool)item;
            destructiveMode = boxPlacerTool.destructiveMode;
            hollowMode = boxPlacerTool.hollowMode;
            pointOne = boxPlacerTool.pointOne;
            pointTwo = boxPlacerTool.pointTwo;
            originalTile = boxPlacerTool.originalTile;
            stage = boxPlacerTool.stage;
        }

        public override bool PlacementTilePreview(AvatarController avatar, Entity entity, Universe universe, Vector3IMap<Tile> previews)
        {
            return false;
        }

        public override ItemRenderer FetchRenderer()
        {
            return _builder.Renderer;
        }

        /// <summary>
        /// Any BoxPlacerTool counts as the same item, whatever its mode settings.
        /// </summary>
        public override bool Same(Item item)
        {
            return item is BoxPlacerTool;
        }

        public override bool HasAssociatedToolComponent(Components components)
        {
            return false;
        }


        /// <summary>
        /// Always reports the item's interact verb for a looked-at tile.
        /// </summary>
        public override bool TryResolveMainInteractVerb(Entity entity, EntityUniverseFacade facade, Vector3I location, TileConfiguration lookedAtTile, out string verb)
        {
            verb = this.InteractVerb();
            return true;
        }

        /// <summary>
        /// Always reports the interact verb for a looked-at entity as well.
        /// </summary>
        public override bool TryResolveMainInteractVerb(Entity entity, EntityUniverseFacade facade, Entity lookedAtEntity, out string verb)
        {
            verb = this.InteractVerb();
            return true;
        }
    }
}
