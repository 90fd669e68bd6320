/*
 * Lets a player pick two tiles with successive main-button clicks and then removes the cuboid they
 * span. Control runs a small state machine in stage. It holds the first corner in pointOne until
 * the second click supplies pointTwo, then hands both corners to DeleteBox and resets. DeleteBox
 * orders the corners with GetMin and GetMax and walks every position in the box, removing each
 * tile that passes the removal check. AssignFrom copies the corners and stage, while Store and
 * Restore carry none of them.
 */
using Plukit.Base;
using Dornenor.Client;
using Dornenor.Collections;
using Dornenor.Logic;
using Dornenor.Tiles;

namespace Dornenor.Items.BuildingTools
{
    internal sealed class BoxDeleterTool : Item
    {
        private readonly BoxDeleterToolBuilder _builder;
        private Vector3I pointOne;
        private Vector3I pointTwo;
        
        /// <summary>
        /// -1 means no corner is chosen yet and 0 means pointOne is set; Control sets 1 only for
        /// the moment between taking the second corner and resetting to -1.
        /// </summary>
        private int stage = -1;

        public BoxDeleterTool(BoxDeleterToolBuilder builder, ItemConfiguration config, Blob blob) : base(BoxDeleterToolBuilder.KindCode)
        {
            this._builder = builder;
            // Restore takes only the configuration, so nothing from the blob is read when the tool
            // is built.
            this.Restore(config, blob);
        }

        public override void Update(Entity entity, Timestep step, EntityUniverseFacade entityUniverseFacade)
        {
        }

        public override void Control(Entity entity, EntityUniverseFacade facade, ControlState main, ControlState alt)
        {
            if (!main.DownClick)
            {
                return;
            }
            Vector3I tilePosition;
            Vector3I adjacent;
            // Looking at no tile leaves the stage unchanged, so such a click is simply ignored.
            if (entity.Logic.ItemFacade.LookingAtTile(out tilePosition, out adjacent))
            {
                // Set Stage Variables.
                switch (stage)
                {
                    case -1:
                        pointOne = tilePosition;
                        stage = 0;
                        break;
                    case 0:
                        pointTwo = tilePosition;
                        stage = 1;
                        break;
                }
                if (stage == 1)
                {
                    Tile lookedAtTile;
                    // If the second tile can't be read, no tiles are removed, yet the stage still
                    // resets below, so both corners must be chosen again.
                    if (facade.ReadTile(tilePosition, TileAccessFlags.None, ChunkFetchKind.PlayerAction, EntityId.NullEntityId, out lookedAtTile))
                    {
                        DeleteBox(pointOne, pointTwo, facade, entity);
                    }
                    stage = -1;
                }
            }
        }

        // Works by removing all tiles within a cuboid if it can remove the tile.
        private void DeleteBox(Vector3I cornerOne, Vector3I cornerTwo, EntityUniverseFacade facade, Entity e)
        {
            // Corners (5,2,1) and (3,4,1) give x 3..5, y 2..4 and z 1..1, so the loops visit 3 × 3
            // × 1 = 9 positions, both ends included.
            int minX = GetMin(cornerOne.X, cornerTwo.X);
            int minY = GetMin(cornerOne.Y, cornerTwo.Y);
            int minZ = GetMin(cornerOne.Z, cornerTwo.Z);
            int maxX = GetMax(cornerOne.X, cornerTwo.X);
            int maxY = GetMax(cornerOne.Y, cornerTwo.Y);
            int maxZ = GetMax(cornerOne.Z, cornerTwo.Z);

            for (int x = minX; x <= maxX; x++)
            {
                for (int y = minY; y <= maxY; y++)
                {
                    for (int z = minZ; z <= maxZ; z++)
                    {
                        Vector3I pos = new Vector3I(x, y, z);

                        // Each position is checked on its own, so a protected or otherwise refused
                        // tile is skipped while the rest of the box is still removed.
                        if (facade.CanRemoveTile(e, pos, TileAccessFlags.CheckTotemProtection | TileAccessFlags.NotifyPlayerOnTotemProtection, ChunkFetchKind.PlayerAction, EntityId.NullEntityId))
                        {
                            facade.RemoveTile(e, pos, TileAccessFlags.None, ChunkFetchKind.PlayerAction, EntityId.NullEntityId);
                        }
                    }
                }
            }
        }

        //Determines the higher and lower number and returns them, used to iterate over the box deletion algorithm.
        private int GetMin(int first, int second)
        {
            if (first < second)
                return first;
            else
                return second;
        }

        /// <summary>
        /// Ties return second, which then equals first, just as in GetMin.
        /// </summary>
        private int GetMax(int first, int second)
        {
            if (first > second)
                return first;
            else
                return second;
        }

        /// <summary>
        /// Only base state is written; the corners and stage are not stored.
        /// </summary>
        public override void Store(Blob blob)
        {
            base.Store(blob);
        }

        public override void Restore(ItemConfiguration configuration, Blob blob)
        {
            this.Configuration = configuration;
        }

        protected override void AssignFrom(Item item)
        {
            // The cast throws if item is not a BoxDeleterTool; a half-finished selection carries
            // over to this item.
            BoxDeleterTool tool = (BoxDeleterTool)item;
            pointOne = tool.pointOne;
            pointTwo = tool.pointTwo;
            stage = tool.stage;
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
            // Any BoxDeleterTool matches, whatever its selection state.
            return item is BoxDeleterTool;
        }

        public override bool HasAssociatedToolComponent(Components components)
        {
            return false;
        }

        public override bool TryResolveMainInteractVerb(Entity entity, EntityUniverseFacade facade, Vector3I location, TileConfiguration lookedAtTile, out string verb)
        {
            // Both overloads report the item's own verb and succeed for any target.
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
