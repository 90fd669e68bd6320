/*
 * Places a straight line of tiles between two clicked points, using the tile under the first click
 * as the material. Control steps through stage as a two-click state machine. PlaceLine turns the
 * end points into positions with TraverseLineByInteger and places a tile at each of them. An alt
 * click queues the settings action, whose choices reach destructiveMode and supportedLines through
 * UpdateSettings. Store and Restore keep those two settings in the blob, while the stage and
 * points live only in memory.
 */
using System;
using Plukit.Base;
using Dornenor.Client;
using Dornenor.Collections;
using Dornenor.EntityActions;
using Dornenor.Logic;
using Dornenor.Tiles;

namespace Dornenor.Items.BuildingTools
{
    internal sealed class LinePlacerTool : Item
    {
        private readonly LinePlacerToolBuilder _builder;
        private Vector3I pointOne;
        private Vector3I pointTwo;
        /// <summary>
        /// Read at the first click and used as the material for every tile of the line.
        /// </summary>
        private Tile originalTile;

        public bool destructiveMode = false;
        /// <summary>
        /// The constructor calls Restore, which replaces this default with the stored value or
        /// false.
        /// </summary>
        public bool supportedLines = true;

        /// <summary>
        /// -1 waits for the first point and 0 for the second; 1 lasts only until the line is placed
        /// and the stage is reset.
        /// </summary>
        private int stage = -1;

        public LinePlacerTool(LinePlacerToolBuilder builder, ItemConfiguration config, Blob blob) : base(LinePlacerToolBuilder.KindCode)
        {
            this._builder = builder;
            this.Restore(config, blob);
        }

        public void UpdateSettings(bool destructive, bool supported)
        {
            destructiveMode = destructive;
            supportedLines = supported;
        }

        public override void Update(Entity entity, Timestep step, EntityUniverseFacade entityUniverseFacade)
        {
        }

        public override void Control(Entity entity, EntityUniverseFacade facade, ControlState main, ControlState alt)
        {
            if (main.DownClick)
            {
                Vector3I tilePosition;
                Vector3I adjacent;
                if (entity.Logic.ItemFacade.LookingAtTile(out tilePosition, out adjacent))
                {
                    // Set Stage Variables.
                    switch (stage)
                    {
                        case -1:
                            pointOne = tilePosition;
                            stage = 0;
                            // The tile at the end point plays no part in choosing the material.
                            facade.ReadTile(tilePosition, TileAccessFlags.None, ChunkFetchKind.PlayerAction, EntityId.NullEntityId, out originalTile);
                            break;
                        case 0:
                            pointTwo = tilePosition;
                            stage = 1;
                            break;
                    }
                    if (stage == 1)
                    {
                        Tile tile;
                        // If the end tile can't be read, no line is placed, but the stage still
                        // resets, so both points must be picked again.
                        if (facade.ReadTile(tilePosition, TileAccessFlags.None, ChunkFetchKind.PlayerAction, EntityId.NullEntityId, out tile))
                        {
                            PlaceLine(pointOne, pointTwo, originalTile, facade, entity);
                        }
                        stage = -1;
                    }
                }
            }

            if (alt.DownClick)
            {
                // The inventory is flagged and stored right after the action is queued.
                entity.Logic.ActionFacade.NextAction(SetLinePlacerSettingsEntityAction.KindCode());
                entity.Inventory.ItemStoreNeedsStorage();
                entity.Inventory.Store();
            }
        }


        private void PlaceLine(Vector3I start, Vector3I end, Tile t, EntityUniverseFacade facade,
            Entity e)
        {
            //Gets the points to place.
            Lyst<Vector3I> tilesToPlace = TraverseLineByInteger(start, end);

            // Positions can repeat, so the same spot may be tried more than once.
            foreach(Vector3I position in tilesToPlace)
            {
                // As in FaceExtruderTool.PlaceTile, the variant comes from a hash of the
                // player-relative position scaled by 10 and rounded, then masked and adjusted to
                // the neighbouring tiles.
                Vector3I playerRelativePosition = Vector3I.Round((position.ToVector3D() - e.Physics.Position) * 10.0);
                uint rndVariant = t.Configuration.MaskPlacementVariant((uint)DeterministicRandom.BadRandom(DeterministicRandom.BuildBadHash(playerRelativePosition.X, playerRelativePosition.Y, playerRelativePosition.Z), 0, UInt16.MaxValue));
                rndVariant = t.Configuration.UpdateVariantWithNeighbours(rndVariant, facade, position, ChunkFetchKind.DestructionEntity, EntityId.NullEntityId);
                Tile variantTile = t.Configuration.MakeTile(rndVariant);

                // A refused placement is skipped unless destructiveMode is on and the tile may be
                // removed, in which case it is removed and replaced without a second check.
                if(!facade.CanServerPlaceTile(position, variantTile, TileAccessFlags.None, ChunkFetchKind.PlayerAction, EntityId.NullEntityId))
                {
                    if(destructiveMode && facade.CanRemoveTile(e, position, TileAccessFlags.CheckTotemProtection | TileAccessFlags.NotifyPlayerOnTotemProtection, ChunkFetchKind.PlayerAction, EntityId.NullEntityId))
                    {
                        facade.RemoveTile(e, position, TileAccessFlags.None, ChunkFetchKind.PlayerAction, EntityId.NullEntityId);
                        facade.ServerPlaceTile(position, variantTile, TileAccessFlags.None, ChunkFetchKind.PlayerAction, EntityId.NullEntityId);
                    }
                }
                else
                {
                    facade.ServerPlaceTile(position, variantTile, TileAccessFlags.None, ChunkFetchKind.PlayerAction, EntityId.NullEntityId);
                }

            }


        }


        /// <summary>
        /// Samples the line at about one step per unit of length and rounds each sample to a tile.
        /// For example, going from (0,0,0) to (3,0,0) gives a length of 3 and steps of 1, which
        /// round to 0, 1, 2 and 3. The result can hold repeated positions.
        /// </summary>
        private Lyst<Vector3I> TraverseLineByInteger(Vector3I start, Vector3I end)
        {
            Lyst<Vector3I> list = new Lyst<Vector3I>();

            Vector3I delta = end - start;
            // Sampling from zero to the rounded-up length inclusive covers both end points.
            double largest = Math.Max(Math.Ceiling(Vector3F.Distance(end.ToVector3F(), start.ToVector3F())), 1);
            // Each step moves delta / largest along every axis. From (0,0,0) to (3,4,0) the
            // distance is 5, giving steps of (0.6, 0.8, 0) and six samples. Equal points give a
            // distance of 0, so largest is 1 and start is sampled twice.
            Vector3D addition = new Vector3D((float)delta.X / largest, (float)delta.Y / largest, (float)delta.Z / largest);

            Vector3D position = start.ToVector3D();

            Vector3I pos = start;

            // i runs from 0 to largest inclusive, giving largest + 1 samples.
            for(int i = 0; i <= largest; i++)
            {
                // Each sample is computed from start rather than accumulated, so rounding error
                // does not build up along the line.
                position = start.ToVector3D() + (addition * i);

                // Math.Round sends halves to the even neighbour, so 0.5 becomes 0 and 1.5 becomes
                // 2. The (3,4,0) example rounds to (0,0),(1,1),(1,2),(2,2),(2,3),(3,4).
                Vector3I integerPos = new Vector3I((int)Math.Round(position.X), (int)Math.Round(position.Y), (int)Math.Round(position.Z));

                // pos holds the previous sample. When a step changes two or three axes at once,
                // extra tiles at the previous height or depth are added, so consecutive tiles
                // touch by a face. For example, a step from (0,0,0) to (1,1,0) adds (1,0,0)
                // beneath (1,1,0).
                if(supportedLines)
                {
                    if (Math.Abs(pos.X - integerPos.X) >= 1 && Math.Abs(pos.Y - integerPos.Y) >= 1)
                    {
                        Vector3I placePos = new Vector3I(integerPos.X, pos.Y, integerPos.Z);
                        list.Add(placePos);
                    }
                    if (Math.Abs(pos.Z - integerPos.Z) >= 1 && Math.Abs(pos.Y - integerPos.Y) >= 1)
                    {
                        Vector3I placePos = new Vector3I(integerPos.X, pos.Y, integerPos.Z);
                        list.Add(placePos);
                    }
                    if (Math.Abs(pos.Z - integerPos.Z) >= 1 && Math.Abs(pos.X - integerPos.X) >= 1)
                    {
                        Vector3I placePos = new Vector3I(integerPos.X, integerPos.Y, pos.Z);
                        list.Add(placePos);
                    }
                    // When all three axes change, the earlier checks have also fired, so some
                    // positions are added more than once.
                    if (Math.Abs(pos.Z - integerPos.Z) >= 1 && Math.Abs(pos.X - integerPos.X) >= 1 && Math.Abs(pos.Y - integerPos.Y) >= 1)
                    {
                        Vector3I firstPos = new Vector3I(integerPos.X, pos.Y, pos.Z);
                        Vector3I secondPos = new Vector3I(pos.X, pos.Y, integerPos.Z);
                        Vector3I thirdPos = new Vector3I(integerPos.X, pos.Y, integerPos.Z);
                        list.Add(firstPos);
                        list.Add(secondPos);
                        list.Add(thirdPos);
                    }
                }

                list.Add(integerPos);
                pos = integerPos;
            }

            return list;
        }

        public override void Store(Blob blob)
        {
            base.Store(blob);
            blob.SetBool("destructive", destructiveMode);
            // These keys must match the ones Restore reads.
            blob.SetBool("supported", supportedLines);
        }

        public override void Restore(ItemConfiguration configuration, Blob blob)
        {
            this.Configuration = configuration;

            destructiveMode = blob.GetBool("destructive", false);
            // Missing keys default both settings to false.
            supportedLines = blob.GetBool("supported", false);
        }

        protected override void AssignFrom(Item item)
        {
            LinePlacerTool tool = (LinePlacerTool)item;
            // The cast throws for a different item type; the settings and both points are copied.
            destructiveMode = tool.destructiveMode;
            supportedLines = tool.supportedLines;
            pointOne = tool.pointOne;
            pointTwo = tool.pointTwo;
        }

        public override bool PlacementTilePreview(AvatarController avatar, Entity entity, Universe universe, Vector3IMap<Tile> previews)
        {
            return false;
        }

        public override ItemRenderer FetchRenderer()
        {
            return this._builder.Renderer;
        }

        public override bool Same(Item item)
        {
            // Any LinePlacerTool matches, regardless of settings or points.
            return item is LinePlacerTool;
        }

        public override bool HasAssociatedToolComponent(Components components)
        {
            return false;
        }

        public override bool TryResolveMainInteractVerb(Entity entity, EntityUniverseFacade facade, Vector3I location, TileConfiguration lookedAtTile, out string verb)
        {
            verb = this.InteractVerb();
            return true;
        }

        public override bool TryResolveMainInteractVerb(Entity entity, EntityUniverseFacade facade, Entity lookedAtEntity, out string verb)
        {
            verb = this.InteractVerb();
            return true;
        }
    }
}
