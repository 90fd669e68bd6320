/*
 * Implements a tool that selects a box of tiles with two picks and exports those tiles to a file.
 * Control moves through three steps on main clicks. The first pick stores one corner and the
 * second pick stores the other. The third click runs ImportExportHelper.Export over both corners
 * and clears the selection. An alt click cancels the selection. The nested renderer reads the same
 * flags and corners to outline the selection, and Store and Restore persist them.
 * ExportItemBuilder creates or reuses these items and owns the one renderer they share.
 */
using System;
using System.Globalization;
using Plukit.Base;
using Dornenor.Client;
using Dornenor.Collections;
using Dornenor.Core;
using Dornenor.Draw;
using Dornenor.LivingWorld;
using Dornenor.Logic;
using Dornenor.Notifications;
using Dornenor.Player;
using Dornenor.Rendering;
using Dornenor.TileStates;
using Dornenor.Tiles;

namespace Dornenor.Items
{
    public class ExportItem : Item
    {
        /// <summary>
        /// Source of the shared renderer returned by FetchRenderer, assigned once in the
        /// constructor.
        /// </summary>
        private readonly ExportItemBuilder _builder;
        /// <summary>
        /// Loaded on the first Restore from the Export.config resource and then reused. It supplies
        /// the fallback item code and the selection drawable.
        /// </summary>
        private ExportItemConfig _config;
        /// <summary>
        /// _firstCommited means _firstCorner holds a picked tile, and _secondCommited means
        /// _secondCorner does too. Control only sets the second flag while the first is set, so the
        /// pair moves through empty, one corner and two corners.
        /// </summary>
        private bool _firstCommited;
        private Vector3I _firstCorner;
        private bool _secondCommited;
        private Vector3I _secondCorner;

        /// <summary>
        /// Built once from _config and handed to base.Restore on every restore in place of the
        /// caller's configuration.
        /// </summary>
        private ItemConfiguration _configuration;

        internal sealed class ExportItemRenderer : ItemRenderer
        {
            /// <summary>
            /// Draws nothing until a first corner is committed. With one corner it draws the
            /// selection drawable at that tile. With both corners it stretches the drawable over
            /// every tile in the inclusive box.
            /// </summary>
            public override void Render(Item item, DeviceContext graphics, ref Matrix4F itemMatrix, Vector3D playerPosition,
                Vector3D renderOrigin, ref Matrix4F matrix, Timestep renderTimestep, string animation,
                float animationCycle, RenderMode renderMode, bool leftHanded)
            {
                var exportItem = item as ExportItem;
                if (exportItem == null || !exportItem._firstCommited)
                    return;

                if (!exportItem._secondCommited)
                {
                    // The tile position has renderOrigin subtracted in double precision before the
                    // cast to float, so the translation stays a small offset from the view origin.
                    var position = exportItem._firstCorner.ToVector3D() - renderOrigin;
                    var firstTransFormMatrix = Matrix4F.CreateTranslation(position.ToVector3F());
                    var finalMatrix = firstTransFormMatrix.Multiply(ref matrix);

                    exportItem._config.SelectionRect.Render(graphics, ref finalMatrix);
                }
                else
                {
                    var minVec = Vector3I.Min(exportItem._firstCorner, exportItem._secondCorner);
                    var maxVec = Vector3I.Max(exportItem._firstCorner, exportItem._secondCorner);

                    // The scale is the inclusive tile count on each axis. Corners (2,5,1) and
                    // (4,5,3) give min (2,5,1) and max (4,5,3), so the scale is (1+2, 1+0, 1+2) =
                    // (3,1,3).
                    var firstTransFormMatrix = Matrix4F.CreateScale((Vector3I.One + maxVec - minVec).ToVector3F());

                    var position = minVec.ToVector3D() - renderOrigin;
                    // Placing the box at the minimum corner makes it cover the same tiles
                    // whichever order the corners were picked in.
                    firstTransFormMatrix = firstTransFormMatrix.Translate(position.ToVector3F());

                    var finalMatrix = firstTransFormMatrix.Multiply(ref matrix);

                    exportItem._config.SelectionRect.Render(graphics, ref finalMatrix);
                }
            }
        }

        /// <summary>
        /// Restore does not use _builder, so it can run before the builder is stored.
        /// </summary>
        internal ExportItem(ExportItemBuilder builder, ItemConfiguration config, Blob blob) : base(KindCode())
        {
            Restore(config, blob);
            _builder = builder;
        }

        /// <summary>
        /// Returns the same kind string that ExportItemBuilder.Kind reports.
        /// </summary>
        public static string KindCode()
        {
            return "dornenor.item.Export";
        }

        /// <summary>
        /// Every ExportItem matches every other one, whatever its selection state.
        /// </summary>
        public override bool Same(Item item)
        {
            return item is ExportItem;
        }

        public override void Control(Entity entity, EntityUniverseFacade facade, ControlState main, ControlState alt)
        {
            // A main click while not looking at a tile returns at once and skips the storage
            // request further down.
            if (main.DownClick)
            {
                Vector3I pickedTile, side;
                if (!entity.Logic.ItemFacade.LookingAtTile(out pickedTile, out side))
                {
                    return;
                }

                if (!_firstCommited)
                {
                    _firstCommited = true;
                    _firstCorner = pickedTile;
                }
                else if (!_secondCommited)
                {
                    _secondCommited = true;
                    _secondCorner = pickedTile;
                }
                else
                {
                    // The flags are cleared before the export starts, so the selection resets
                    // whether the export succeeds or throws.
                    _firstCommited = false;
                    _secondCommited = false;

                    try
                    {
                        // The file name holds a UTC timestamp down to milliseconds, formatted with
                        // the invariant culture. Exports made at different moments therefore get
                        // different names, regardless of the machine's locale.
                        var fileName = "importexport_" +
                                       DateTime.UtcNow.ToString("yyyyMMdd_HHmm_ssfff", CultureInfo.InvariantCulture);
                        Logger.WriteLine("Starting export of " + _firstCorner + " to " + _secondCorner + " into " +
                                         fileName);

                        ImportExportHelper.Export(GameContext.ContentLoader.LocalContentDirectory, fileName, facade, _firstCorner,
                            _secondCorner);

                        Logger.WriteLine("Export done");

                        var playerLogic = entity.PlayerEntityLogic;
                        var nectusParams = new NotificationParams(1);
                        // The export call only receives the base name, and the notification
                        // appends Constants.ImportExportFileExtension so the player sees the full
                        // file name.
                        nectusParams.SetString(0, fileName + Constants.ImportExportFileExtension);
                        playerLogic.ShowNotification(GameContext.NotificationDatabase.CreateNotificationFromCode(
                            "dornenor.notifications.DebugTools.ExportSucceeded", entity.Step, nectusParams, false));
                    }
                    catch (Exception exception)
                    {
                        // Any exception is logged and shown to the player as a failed export. The
                        // selection has already been cleared by then.
                        Logger.LogException(exception);

                        var playerLogic = entity.PlayerEntityLogic;
                        playerLogic.ShowNotification(GameContext.NotificationDatabase.CreateNotificationFromCode(
                            "dornenor.notifications.DebugTools.ExportFailed", entity.Step, NotificationParams.EmptyParams,
                            false));
                    }
                }

                // Marks the inventory as needing storage, so the changed flags and corners get
                // written through Store.
                entity.Inventory.ItemStoreNeedsStorage();
            }

            // An alt click cancels the selection, but it first gives way to other alt uses. It
            // returns early when the player looks at an entity, a catchable tile, a plant, or a
            // tile whose state logic is interactable.
            if (alt.DownClick)
            {
                var playerLogic = entity.PlayerEntityLogic;
                if (playerLogic != null)
                {
                    EntityId lookingAt;
                    if (playerLogic.LookingAtEntity(out lookingAt))
                        return;

                    Vector3I pickedTile, side;
                    if (playerLogic.LookingAtTile(out pickedTile, out side))
                    {
                        Vector3I tileKey;
                        Tile tileAt;
                        if (facade.FindReadCompoundTileCore(pickedTile, TileAccessFlags.None, ChunkFetchKind.PlayerAction, EntityId.NullEntityId, out tileKey, out tileAt))
                        {
                            if (GameContext.GatheringDatabase.IsTileCatchable(tileAt) ||
                                GameContext.PlantDatabase.IsPlant(tileAt))
                                return;

                            TileStateEntityLogic tileLogic;
                            if (facade.TryFetchTileStateEntityLogic(tileKey, TileAccessFlags.None, ChunkFetchKind.PlayerAction, EntityId.NullEntityId, out tileLogic))
                                if (tileLogic.Interactable()) return;

                            // This check also returns when the tile has an interact trigger or is
                            // not growable. So while a found tile is looked at, the cancel below
                            // runs only for a growable tile with no trigger. The checks are
                            // skipped when there is no player logic, no tile is looked at, or the
                            // tile is not found.
                            if (!string.IsNullOrEmpty(tileAt.Configuration.InteractActionTrigger) ||
                                !GameContext.PlantDatabase.IsGrowable(tileAt)) return;
                        }
                    }
                }

                // A lone first corner is dropped, and a full two-corner selection is dropped as
                // well. Either way the selection goes back to empty.
                if (_firstCommited && !_secondCommited)
                    _firstCommited = false;

                if (_firstCommited && _secondCommited)
                {
                    _firstCommited = false;
                    _secondCommited = false;
                }

                entity.Inventory.ItemStoreNeedsStorage();
            }
        }

        /// <summary>
        /// Declares the alt action that Control uses to cancel a selection.
        /// </summary>
        public override bool HasAltAction()
        {
            return true;
        }

        public override void Update(Entity entity, Timestep step, EntityUniverseFacade facade)
        {
        }

        /// <summary>
        /// Writes the selection under the keys firstCommited, secondCommited, firstCorner and
        /// secondCorner, which are the keys Restore reads back.
        /// </summary>
        public override void Store(Blob blob)
        {
            base.Store(blob);

            blob.SetBool("firstCommited", _firstCommited);
            blob.SetBool("secondCommited", _secondCommited);
            blob.FetchBlob("firstCorner").SetVector3I(_firstCorner);
            blob.FetchBlob("secondCorner").SetVector3I(_secondCorner);
        }

        /// <summary>
        /// Copies only the selection state and leaves configuration and builder as they are. The
        /// cast throws if the other item is not an ExportItem.
        /// </summary>
        protected override void AssignFrom(Item item)
        {
            var exportItem = (ExportItem)item;
            _firstCommited = exportItem._firstCommited;
            _firstCorner = exportItem._firstCorner;
            _secondCommited = exportItem._secondCommited;
            _secondCorner = exportItem._secondCorner;
        }

        public override ItemRenderer FetchRenderer()
        {
            return _builder.Renderer;
        }

        public override bool PlacementTilePreview(AvatarController avatar, Entity entity, Universe universe, Vector3IMap<Tile> previews)
        {
            return false;
        }

        /// <summary>
        /// Prefers the code from the base configuration and falls back to the code read from
        /// Export.config.
        /// </summary>
        public override string GetItemCode()
        {
            return Configuration.Code ?? _config.Code;
        }

        /// <summary>
        /// The configuration argument is not used. _config and _configuration are created on the
        /// first call and reused, and base.Restore always receives _configuration.
        /// </summary>
        public override void Restore(ItemConfiguration configuration, Blob blob)
        {
            if (_config == null)
                _config = new ExportItemConfig(BlobResourceLoader.FetchBlob(GameContext.Resources, "dornenor/item/Export.config"));

            if (_configuration == null)
                _configuration = new ItemConfiguration(_config);
            
            base.Restore(_configuration, blob);

            // Missing flags default to false. Missing corner blobs leave the current corners
            // unchanged, so a reused item can keep earlier corners behind cleared flags.
            _firstCommited = blob.GetBool("firstCommited", false);
            _secondCommited = blob.GetBool("secondCommited", false);

            if (blob.Contains("firstCorner"))
                _firstCorner = blob.FetchBlob("firstCorner").GetVector3I();

            if (blob.Contains("secondCorner"))
                _secondCorner = blob.FetchBlob("secondCorner").GetVector3I();
        }

        public override bool HasAssociatedToolComponent(Components components)
        {
            return false;
        }
    }

    /// <summary>
    /// Creates ExportItem instances and owns the renderer they share. FetchRenderer returns the
    /// property set in Load, so Load has to run before any item is rendered.
    /// </summary>
    public class ExportItemBuilder : IItemBuilder
    {
        public ItemRenderer Renderer { get; private set; }

        public void Load()
        {
            Renderer = new ExportItem.ExportItemRenderer();
        }

        public Item Build(Blob blob, ItemConfiguration config, Item spare)
        {
            // A spare ExportItem is restored in place and returned instead of allocating a new
            // item.
            if (spare is ExportItem)
            {
                ((ExportItem)spare).Restore(config, blob);
                return spare;
            }

            return new ExportItem(this, config, blob);
        }

        public string Kind()
        {
            // Same string as ExportItem.KindCode.
            return "dornenor.item.Export";
        }

        public void Dispose()
        {

        }
    }
}
