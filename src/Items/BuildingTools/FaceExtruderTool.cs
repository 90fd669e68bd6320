/*
 * On a main-button click, finds the group of connected tiles that lie in the plane of the
 * looked-at face and share the looked-at tile's code. It then places a tile of that configuration
 * one step out from each of them, growing the surface by one layer. GetConnectedTilesOfCode runs
 * the flood fill, using GetSurroundingTiles for in-plane neighbours, and PlaceTile handles each
 * placement. An alt click queues the settings action, and UpdateSettings sets destructiveMode and
 * allowGaps. Store and Restore keep both settings in the blob, and they steer both the fill and
 * the placement.
 */
using System;
using Plukit.Base;
using Dornenor.Client;
using Dornenor.Collections;
using Dornenor.EntityActions;
using Dornenor.Logic;
using Dornenor.Tiles;
using Dornenor.WorldGen.Biomes;

namespace Dornenor.Items.BuildingTools
{
    internal sealed class FaceExtruderTool : Item
    {
        private readonly FaceExtruderToolBuilder _builder;
        /// <summary>
        /// When set, PlaceTile removes a tile that blocks placement, if removal is allowed there,
        /// and places over it.
        /// </summary>
        public bool destructiveMode = false;
        /// <summary>
        /// When set, the fill may step across a single non-matching tile to reach matching tiles
        /// beyond it.
        /// </summary>
        public bool allowGaps = false;
        /// <summary>
        /// Caps how many tiles the fill collects before it stops searching; see
        /// GetConnectedTilesOfCode.
        /// </summary>
        private int hardLimitTiles = 1000; //Prevent crash


        public FaceExtruderTool(FaceExtruderToolBuilder builder, ItemConfiguration config, Blob blob) : base(FaceExtruderToolBuilder.KindCode)
        {
            this._builder = builder;
            this.Restore(config, blob);
        }
 
        public override void Update(Entity entity, Timestep step, EntityUniverseFacade entityUniverseFacade)
        {

        }

        public override void Control(Entity entity, EntityUniverseFacade facade, ControlState main, ControlState alt)
        {
            // Is clicked.
            if(main.DownClick)
            {
                // Are we looking at a face?
                Vector3I look;
                Vector3I face;
                // face is the tile beside look on the clicked side, so look - face points from the
                // open side into the solid tile.
                if(!entity.Logic.ItemFacade.LookingAtTile(out look, out face)) return;

                // Can we get a hold of that tile?
                Tile lookedAt;
                if(!facade.ReadTile(look, TileAccessFlags.None, ChunkFetchKind.PlayerAction, EntityId.NullEntityId, out lookedAt)) return;

                // What is the axis of the face? Our delta is the direction towards the non air block. (IE the empty space where we place the blocks)
                Vector3I delta = look - face;

                // Get our group of connected faces.
                Lyst<Vector3I> tiles = GetConnectedTilesOfCode(look, lookedAt.Configuration.Code, delta, facade);

                // Looking down at (4,0,2) with face (4,1,2) gives delta (0,-1,0), so collected
                // tile (5,0,2) gets a new tile at tile - delta = (5,1,2), one above it.
                foreach(Vector3I tile in tiles)
                {
                    lookedAt = lookedAt.Configuration.MakeTile(ColourationGenerator.GenerateColourVariant(lookedAt.Configuration, tile.X, tile.Z, (float)lookedAt.Configuration.Rotation(lookedAt.Variant()) / 3.0f));
                    // Place a tile down below.
                    PlaceTile(lookedAt, tile - delta, facade, entity);

                }
                
                // Clear Lyst
                tiles.Clear();
                
            }

            // Update Settings for item
            if(alt.DownClick)
            {
                // This is checked independently of the main click, so both can act in the same
                // call.
                entity.Logic.ActionFacade.NextAction(SetFaceExtruderSettingsEntityAction.KindCode());
            }
        }

        /// <summary>
        /// Sets the two settings in memory only; they reach the blob only through Store.
        /// </summary>
        public void UpdateSettings(bool destructive, bool allowGaps)
        {
            destructiveMode = destructive;
            this.allowGaps = allowGaps;
        }

        /// <summary>
        /// Only the configuration of t is used. The variant is picked here from a hash of the
        /// position relative to the player, scaled by 10 and rounded, then masked to a valid
        /// placement variant and adjusted to the neighbouring tiles.
        /// </summary>
        public void PlaceTile(Tile t, Vector3I position, EntityUniverseFacade facade, Entity entity)
        {

            Vector3I playerRelativePosition = Vector3I.Round((position.ToVector3D() - entity.Physics.Position) * 10.0);
            uint rndVariant = t.Configuration.MaskPlacementVariant((uint)DeterministicRandom.BadRandom(DeterministicRandom.BuildBadHash(playerRelativePosition.X, playerRelativePosition.Y, playerRelativePosition.Z), 0, UInt16.MaxValue));
            rndVariant = t.Configuration.UpdateVariantWithNeighbours(rndVariant, facade, position, ChunkFetchKind.DestructionEntity, EntityId.NullEntityId);
            Tile variantTile = t.Configuration.MakeTile(rndVariant);

             // A refused placement is skipped unless destructiveMode is on and the tile there may
             // be removed; in that case it is removed first and the new tile is placed without a
             // second check.
             if(!facade.CanServerPlaceTile(position, variantTile, TileAccessFlags.None, ChunkFetchKind.PlayerAction, EntityId.NullEntityId))
             {
                 if(destructiveMode && facade.CanRemoveTile(entity, position, TileAccessFlags.CheckTotemProtection | TileAccessFlags.NotifyPlayerOnTotemProtection, ChunkFetchKind.PlayerAction, EntityId.NullEntityId))
                {
                    facade.RemoveTile(entity, position, TileAccessFlags.None, ChunkFetchKind.PlayerAction, EntityId.NullEntityId);
                    facade.ServerPlaceTile(position, variantTile, TileAccessFlags.None, ChunkFetchKind.PlayerAction, EntityId.NullEntityId);
                }
             }
             else
             {
                 facade.ServerPlaceTile(position, variantTile, TileAccessFlags.None, ChunkFetchKind.PlayerAction, EntityId.NullEntityId);
             }
                
        }


        /// <summary>
        /// searchingTiles works as a queue whose head, searchingTiles[0], is dropped at the end of
        /// every pass. placedTiles collects matching tiles and is returned, and originalTiles
        /// records each head so that gap tiles can be dropped once visited. Only readable tiles
        /// whose code equals code ever reach the result.
        /// </summary>
        public Lyst<Vector3I> GetConnectedTilesOfCode(Vector3I start, string code, Vector3I delta, EntityUniverseFacade facade)
        {
            Lyst<Vector3I> placedTiles = new Lyst<Vector3I>(); //The tiles we plan to add.
            Lyst<Vector3I> searchingTiles = new Lyst<Vector3I>(); //The tiles we plan to look at
            Lyst<Vector3I> originalTiles = new Lyst<Vector3I>(); //The tiles we plan to look at (Due to interface we need store them.)
            string plane = "";


            // What is the in-plane axis?
            if(Math.Abs(delta.X) >= 1)
            {
                plane = "zy";
            }
            else if(Math.Abs(delta.Y) >= 1)
            {
                plane = "xz";
            }
            else
            {
                plane = "xy";
            }

            // Seed position.
            
            searchingTiles.Add(start);
            // Once set, no further neighbours are searched and the remaining queue only drains,
            // one head per pass.
            bool hitHardlimit = false;

            // Fill Floodfill
            while(searchingTiles.Count > 0)
            {
                Lyst<Vector3I> markForDeletion = new Lyst<Vector3I>();
                Lyst<Vector3I> newTiles = new Lyst<Vector3I>();

                if(!hitHardlimit)
                {
                    // The check comes before the pass, and the placement loop below still runs
                    // after the limit is reached, so the result can end up above hardLimitTiles.
                    if(placedTiles.Count >= hardLimitTiles)
                    {
                        hitHardlimit = true;
                    }


                    // Take on in-plane searching tiles.
                    Tile tile;
                    bool happy = false;
                    if(facade.ReadTile(searchingTiles[0], TileAccessFlags.None, ChunkFetchKind.PlayerAction, EntityId.NullEntityId, out tile))
                    {
                        if(tile.Configuration.Code == code)
                            happy = true;   
                    }

                    if(happy)
                        GetSurroundingTiles(searchingTiles, searchingTiles[0], plane);


                    // Add this to our actual result group.
                    originalTiles.Add(searchingTiles[0]);

                    // For each tile.
                    foreach(Vector3I test in searchingTiles)
                    {
                        Tile t;
                        // With allowGaps, every queued tile, even an unreadable or non-matching
                        // one, spreads to its neighbours; without it only matching tiles do.
                        if (facade.ReadTile(test, TileAccessFlags.None, ChunkFetchKind.PlayerAction, EntityId.NullEntityId, out t) || allowGaps)
                        {
                            if(allowGaps)
                            {
                                GetSurroundingTiles(newTiles, test, plane);
                            }
                            else if (t.Configuration.Code == code)
                                GetSurroundingTiles(newTiles, test, plane);
                        }
                    }

                    // Queue matching neighbours for searching.
                    foreach(Vector3I test in newTiles)
                    {
                        // Only neighbours that are not already queued and whose code matches are
                        // added, so spreading from a gap tile reaches only matching tiles beside
                        // it.
                        if (!searchingTiles.Contains(test))
                        {
                            Tile t;
                            if (facade.ReadTile(test, TileAccessFlags.None, ChunkFetchKind.PlayerAction, EntityId.NullEntityId, out t))
                            {
                                if (t.Configuration.Code == code)
                                    searchingTiles.Add(test);
                            }
                        }
                    }
                }
                // Place out tiles, mark filled out tiles for deletion.
                foreach(Vector3I test in searchingTiles)
                {
                    Tile t;
                    if(facade.ReadTile(test, TileAccessFlags.None, ChunkFetchKind.PlayerAction, EntityId.NullEntityId, out t))
                    {
                        // A matching tile is recorded once; on later passes it falls to the else
                        // branch.
                        if(t.Configuration.Code == code && !placedTiles.Contains(test))
                        {
                            placedTiles.Add(test);                    
                        }
                        else
                        {
                            // Without allowGaps, every tile already handled leaves the queue at
                            // once; with it, a tile leaves only after it has been a head, so gap
                            // tiles stay long enough to spread.
                            if(!allowGaps)
                                markForDeletion.Add(test);
                            else
                                if(originalTiles.Contains(test))
                                    markForDeletion.Add(test);
                        }
                    }
                }

                // The head always leaves, so each pass removes at least one entry.
                markForDeletion.Add(searchingTiles[0]);


                // Delete
                foreach(Vector3I test in markForDeletion)
                {
                    searchingTiles.Remove(test);
                }
            }
            
            // The message only goes to standard output; the capped result is still returned.
            if(hitHardlimit)
                Console.WriteLine("Extruder Hardlimit reached.");

            return placedTiles;
        }

        /// <summary>
        /// Appends the four neighbours of pos in the named plane without filtering duplicates; an
        /// unknown axis string adds nothing.
        /// </summary>
        public void GetSurroundingTiles(Lyst<Vector3I> list, Vector3I pos, string axis)
        {
            if(axis == "xz")
            {
                list.Add(pos + new Vector3I(1, 0, 0));
                list.Add(pos - new Vector3I(1, 0, 0));
                list.Add(pos + new Vector3I(0, 0, 1));
                list.Add(pos - new Vector3I(0, 0, 1));
            }
            else if(axis == "xy")
            {
                list.Add(pos + new Vector3I(0, 1, 0));
                list.Add(pos - new Vector3I(0, 1, 0));
                list.Add(pos + new Vector3I(1, 0, 0));
                list.Add(pos - new Vector3I(1, 0, 0));
            }
            else if(axis == "zy")
            {
                list.Add(pos + new Vector3I(0, 1, 0));
                list.Add(pos - new Vector3I(0, 1, 0));
                list.Add(pos + new Vector3I(0, 0, 1));
                list.Add(pos - new Vector3I(0, 0, 1));
            }
        }

        public override void Store(Blob blob)
        {
             base.Store(blob);
             // These keys must match the ones Restore reads.
             blob.SetBool("destructive", destructiveMode);
             blob.SetBool("allowgaps", allowGaps);
        }

        public override void Restore(ItemConfiguration configuration, Blob blob)
        {
            this.Configuration = configuration;
            // Missing keys default both settings to false.
            destructiveMode = blob.GetBool("destructive", false);
            allowGaps = blob.GetBool("allowgaps", false);
        }

        protected override void AssignFrom(Item item)
        {
            // The cast throws for a different item type; only the two settings are copied.
            FaceExtruderTool tool = (FaceExtruderTool)item;
            destructiveMode = tool.destructiveMode;
            allowGaps = tool.allowGaps;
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
            // Any FaceExtruderTool matches, regardless of its settings.
            return item is FaceExtruderTool;
        }

        public override Components GetComponents()
        {
            return this.Configuration.Components;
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
