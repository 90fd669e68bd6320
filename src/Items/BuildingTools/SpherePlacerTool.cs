/*
 * Fills a sphere of tiles around the tile the player clicks, using that tile as the material. A
 * main click reads the looked-at tile and calls PlaceSphere. PlaceSphere scans a cube around the
 * centre in relative coordinates, keeps cells that pass a squared-distance test for a solid ball
 * or a shell, and places each one through PlaceTile. PlaceTile uses the same variant and
 * destructive-replacement logic as the box tool. An alt click queues the settings action, and
 * Store and Restore persist both modes and the radius.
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
    internal sealed class SpherePlacerTool : Item
    {
        private readonly SpherePlacerToolBuilder _builder;

        /// <summary>
        /// Field defaults are overwritten at once, because the constructor calls Restore, which
        /// defaults radius to 3 and hollow to false.
        /// </summary>
        public int radius = 4;

        public bool destructiveMode = false;
        public bool hollowMode = true;

        public SpherePlacerTool(SpherePlacerToolBuilder builder, ItemConfiguration config, Blob blob) : base(SpherePlacerToolBuilder.KindCode)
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
                
                if (entity.Logic.ItemFacade.LookingAtTile(out location, out normal))
                {
                    Tile originalTile;

                    // The return value isn't checked, so the sphere is built from whatever tile
                    // the read yields.
                    facade.ReadTile(location, TileAccessFlags.None, ChunkFetchKind.PlayerAction, EntityId.NullEntityId, out originalTile);

                    PlaceSphere(location, originalTile, facade, entity);
                }
            }

            if (alt.DownClick)
            {
                entity.Logic.ActionFacade.NextAction(SetSpherePlacerSettingsEntityAction.KindCode());
                entity.Inventory.ItemStoreNeedsStorage();
                entity.Inventory.Store();
            }

        }

        public void UpdateSettings(bool destructive, bool hollow, int radius)
        {
            destructiveMode = destructive;
            hollowMode = hollow;
            this.radius = radius;
        }

        private void PlaceSphere(Vector3I center, Tile t, EntityUniverseFacade facade, Entity e)
        {
            Tile startTile = GameContext.TileDatabase.GetTileConfiguration(t.Configuration.Code).MakeTile();

            // The corners are shifted by minus the centre, so the loops run over offsets from the
            // sphere's centre. The distance tests then need no subtraction, and position + center
            // turns each offset back into a world position.
            Vector3I topLeftCorner = new Vector3I(center.X - radius, center.Y - radius, center.Z - radius);
            Vector3I botRightCorner = new Vector3I(center.X + radius, center.Y + radius, center.Z + radius);

            topLeftCorner -= center;
            botRightCorner -= center;

            for (int x = topLeftCorner.X; x < botRightCorner.X; x++)
            {
                for (int y = topLeftCorner.Y; y < botRightCorner.Y; y++)
                {
                    for (int z = topLeftCorner.Z; z < botRightCorner.Z; z++)
                    {
                        Vector3I position = new Vector3I(x, y, z);
                        if (hollowMode)
                        {
                            // A shell cell has a squared distance strictly between r²−2r and r².
                            // With radius 4 that is between 8 and 16, so (3,0,0) at 9 is placed
                            // and (2,2,0) at 8 is not.
                            if (position.X * position.X + position.Y * position.Y + position.Z * position.Z > (radius * radius) - (radius * 2) && position.X * position.X + position.Y * position.Y + position.Z * position.Z < radius * radius)
                            {
                                PlaceTile(t, position + center, facade, e);
                            }
                        }
                        else
                        {
                            // A solid ball keeps offsets with squared distance below r². With
                            // radius 3, (2,2,0) at 8 is placed and (3,0,0) at 9 is not.
                            if (position.X * position.X + position.Y * position.Y + position.Z * position.Z < radius * radius)
                            {
                                PlaceTile(t, position + center, facade, e);
                            }
                        }
                    }
                }
            }

        }

        /// <summary>
        /// Builds the variant seed from the player-to-cell offset scaled by 10, as the box tool
        /// does. Blocked cells are replaced only in destructive mode and only where totem
        /// protection allows removal.
        /// </summary>
        public void PlaceTile(Tile t, Vector3I position, EntityUniverseFacade facade, Entity entity)
        {
            Vector3I seed = Vector3I.Round((position.ToVector3D() - entity.Physics.Position) * 10d);
            uint variant = t.Configuration.MaskPlacementVariant(
            (uint)DeterministicRandom.BadRandom(DeterministicRandom.BuildBadHash(seed.X, seed.Y, seed.Z), 0, 65535));

            variant = t.Configuration.UpdateVariantWithNeighbours(variant, facade, position, ChunkFetchKind.DestructionEntity, EntityId.NullEntityId);

            Tile tileToPlace = t.Configuration.MakeTile(variant);

            if (!facade.CanServerPlaceTile(position, tileToPlace, TileAccessFlags.None, ChunkFetchKind.PlayerAction, EntityId.NullEntityId))
            {
                if (destructiveMode)
                {
                    if (
                    facade.CanRemoveTile(entity, position, TileAccessFlags.CheckTotemProtection | TileAccessFlags.NotifyPlayerOnTotemProtection, ChunkFetchKind.PlayerAction, EntityId.NullEntityId))
                    {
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


        /// <summary>
        /// The radius is saved as a long, and Restore casts it back to int.
        /// </summary>
        public override void Store(Blob blob)
        {
            base.Store(blob);
            blob.SetBool("destructive", destructiveMode);
            blob.SetBool("hollow", hollowMode);
            blob.SetLong("radius", radius);
        }

        /// <summary>
        /// Defaults on load are destructive false, hollow false and radius 3.
        /// </summary>
        public override void Restore(ItemConfiguration configuration, Blob blob)
        {
            Configuration = configuration;
            destructiveMode = blob.GetBool("destructive", false);
            hollowMode = blob.GetBool("hollow", false);
            radius = (int)blob.GetLong("radius", 3);
        }

        protected override void AssignFrom(Item item)
        {
            var spherePlacerTool = (SpherePlacerTool)item;
            destructiveMode = spherePlacerTool.destructiveMode;
            hollowMode = spherePlacerTool.hollowMode;
            radius = spherePlacerTool.radius;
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
        /// Any SpherePlacerTool counts as the same item, whatever its radius or modes.
        /// </summary>
        public override bool Same(Item item)
        {
            return item is SpherePlacerTool;
        }

        public override bool HasAssociatedToolComponent(Components components)
        {
            return false;
        }


        /// <summary>
        /// Always reports the item's interact verb, whether the player looks at a tile or at an
        /// entity.
        /// </summary>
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
