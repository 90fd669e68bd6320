/*
 * Defines a held item that, on a main-button click, reports the tile the holder is looking at and
 * the lighting at the adjacent position, by making the entity say it and writing it to the log.
 * The builder either restores a spare of the same class in place or creates a new item, and both
 * routes go through Restore. Restore loads the item's own config resource once per instance, then
 * passes an item configuration to the base class. The config class reads a sound group, a
 * half-scale icon with matching collision boxes, components and a code from a blob.
 */
using System;
using Plukit.Base;
using Dornenor.Client;
using Dornenor.Collections;
using Dornenor.Core;
using Dornenor.Draw;
using Dornenor.Logic;
using Dornenor.Tiles;
using Dornenor.Translation;
using Dornenor.Voxel;

namespace Dornenor.Items
{
    internal sealed class DebugLocationItem : Item
    {
        /// <summary>
        /// Filled by Restore on its first call and kept for the life of the instance; GetItemCode
        /// and GetComponents read it, so they depend on Restore having run, which the constructor
        /// ensures.
        /// </summary>
        private DebugLocationItemConfig _config;

        public DebugLocationItem(ItemConfiguration config, Blob blob) : base(KindCode())
        {
            Restore(config, blob);
        }

        public override void Restore(ItemConfiguration configuration, Blob blob)
        {
            if (_config == null)
            {
                // Loaded only while _config is still null, so a spare restored again by the
                // builder keeps its existing config instead of fetching the resource a second
                // time.
                _config = new DebugLocationItemConfig(BlobResourceLoader.FetchBlob(GameContext.Resources, "dornenor/item/DebugLocation.config"));
            }

            // A null configuration falls back to one built from the loaded config; the property is
            // set first so base.Restore receives the same object.
            Configuration = configuration ?? new ItemConfiguration(this._config);
            base.Restore(Configuration, blob);
        }

        public static string KindCode()
        {
            return "dornenor.item.DebugLocation";
        }

        public override void Update(Entity entity, Timestep step, EntityUniverseFacade entityUniverseFacade)
        {
        }

        public override void Control(Entity entity, EntityUniverseFacade facade, ControlState main, ControlState alt)
        {
            if (main.DownClick)
            {
                Vector3I position;
                Vector3I adjacent;
                if (entity.Logic.ItemFacade.LookingAtTile(out position, out adjacent))
                {
                    Tile tile;
                    TileLight tileLight;
                    TileLight tileEmissive;
                    // Both reads must succeed: the tile comes from the looked-at position, but the
                    // lighting and emissive values are read at the adjacent position, not at the
                    // tile itself.
                    if (facade.ReadTile(position, TileAccessFlags.None, ChunkFetchKind.PlayerAction, EntityId.NullEntityId, out tile) &&
                        facade.ReadLighting(adjacent, TileAccessFlags.None, ChunkFetchKind.PlayerAction, EntityId.NullEntityId, out tileLight, out tileEmissive))
                    {
                        var test = "Looking at:" + position + ":" + adjacent + " " + tile.Configuration.Code + " " + tileLight + " " + tileEmissive;
                        entity.Say(test);
                        Logger.WriteLine(test);
                    }
                    else
                    {
                        // Reached when either read returns false; in that case nothing is said to
                        // the entity, the message only goes to the log.
                        Logger.WriteLine("Tile temporarily unavailable");
                    }
                }
                else
                {
                    Logger.WriteLine("Not looking at anything");
                }
            }
        }

        protected override void AssignFrom(Item item)
        {
        }

        public override bool PlacementTilePreview(Client.AvatarController avatar, Entity entity, Universe universe, Vector3IMap<Tile> previews)
        {
            return false;
        }

        public override string GetItemCode()
        {
            return this._config.Code;
        }

        public override Components GetComponents()
        {
            return this._config.Components;
        }

        public override bool HasAssociatedToolComponent(Components components)
        {
            return false;
        }
    }

    internal sealed class DebugLocationItemBuilder : IItemBuilder, IDisposable
    {
        public void Load()
        {
        }

        public Item Build(Blob blob, ItemConfiguration config, Item spare)
        {
            // A spare of this exact class is restored in place and returned; a spare of any other
            // type is ignored and a fresh item is built.
            if (spare is DebugLocationItem)
            {
                ((DebugLocationItem)spare).Restore(config, blob);
                return spare;
            }

            return new DebugLocationItem(config, blob);
        }

        public string Kind()
        {
            // Returns the same string as DebugLocationItem.KindCode.
            return "dornenor.item.DebugLocation";
        }

        public void Dispose()
        {
        }
    }

    public sealed class DebugLocationItemConfig
    {
        public string ActionSoundGroup;
        public Drawable Icon;
        public string Code;

        public DebugLocationItemConfig(Blob config)
        {
            this.Components = new Components();
            this.ActionSoundGroup = config.GetString("actionSoundGroup");
            // The icon drawable is scaled to half size, and the collision boxes loaded from the
            // same icon resource are scaled by the same 0.5 factor so both use one size.
            Icon = VoxelResourceLoader.FetchVoxelDrawableSync(GameContext.Resources, config.GetString("icon")).Scale(0.5f).CompressMatrix();
            this.CollisionBoxes = VoxelResourceLoader.FetchCollisionBoxesSync(GameContext.Resources, config.GetString("icon"));
            CollisionBoxF.Scale(this.CollisionBoxes, 0.5f);

            // Each registered general component builder whose key appears as a sub-blob of the
            // config adds one component; builders whose key is absent add nothing.
            foreach (var componentBuilder in GameContext.GeneralComponentBuilders)
            {
                Blob componentBlob;
                if (config.TryGetBlob(componentBuilder.Key, out componentBlob))
                {
                    this.Components.SetTypeless(componentBuilder.Value.Instance(componentBlob));
                }
            }

            this.Code = config.GetString("code");
        }

        /// <summary>
        /// Components is set to null after disposal, so a second Dispose call does nothing.
        /// </summary>
        public void Dispose()
        {
            if (this.Components != null)
            {
                this.Components.Dispose();
                this.Components = null;
            }
        }

        public Components Components { get; private set; }
        public CollisionBoxF[] CollisionBoxes { get; private set; }
    }
}
