/*
 * Lets the holder import a saved layout from a file into the world at the tile they are looking
 * at. A primary click creates an iterator over ImportFromTemplate and stores it in _runner. Each
 * Update then advances it once, with the current facade stashed in _facadeHolder only for that
 * call. Update clears _runner when the iterator yields true, and a new click is accepted only
 * after that. The file name comes from the "source" string kept in the item's blob. When Restore
 * gets no item configuration, it builds one from the bundled "dornenor/item/Import.config"
 * resource.
 */
using System.Collections.Generic;
using Plukit.Base;
using Dornenor.Client;
using Dornenor.Collections;
using Dornenor.Core;
using Dornenor.Logic;
using Dornenor.Rendering;
using Dornenor.Server;
using Dornenor.Tiles;
using Dornenor.Translation;

namespace Dornenor.Items
{
    internal sealed class ImportItem : Item
    {
        private ImportItemConfig _config;
        private string _source;

        private EntityUniverseFacade _facadeHolder;
        private IEnumerator<bool> _runner;
        private readonly ImportItemBuilder _builder;

        internal ImportItem(ImportItemBuilder builder, ItemConfiguration config, Blob blob)
            : base(KindCode())
        {
            _builder = builder;
            Restore(config, blob);
        }

        public static string KindCode() { return "dornenor.item.Import"; }

        /// <summary>
        /// Builds the file path from the local content directory and the file extension. An empty
        /// source selects "importexport" with no separator; a source such as "castle" gives
        /// directory + separator + "castle" + extension. The import runs before the single yield of
        /// true, so the first MoveNext does all the work and also signals completion.
        /// </summary>
        private IEnumerable<bool> ImportFromTemplate(Vector3I cursor, Timestep step)
        {

            string configFile;
            if (_source.IsNullOrEmpty())
                configFile = GameContext.ContentLoader.LocalContentDirectory + "importexport" + Constants.ImportExportFileExtension;
            else
                configFile = GameContext.ContentLoader.LocalContentDirectory + PathFacade.DirectorySeparatorChar + _source + Constants.ImportExportFileExtension;


            // Reads _facadeHolder, which only holds a facade while Update is calling MoveNext.
            Dornenor.LivingWorld.ImportExportHelper.Import(configFile, _facadeHolder, cursor, false);

            yield return true;
        }
        public override void Control(Entity entity, EntityUniverseFacade facade, ControlState main, ControlState alt)
        {
            if (main.DownClick)
            {
                Vector3I location;
                Vector3I adjacent;

                if (!entity.Logic.ItemFacade.LookingAtTile(out location, out adjacent))
                {
                    return;
                }

                // Only one import may be pending at a time; clicks are ignored until Update has
                // finished and cleared the current runner.
                if (_runner != null)
                {
                    return;
                }


                _facadeHolder = facade;
                // Getting the enumerator does not run the iterator body, so no import happens
                // here. The body first runs in Update, which sets _facadeHolder itself; the
                // assignments around this line do not reach it.
                _runner = ImportFromTemplate(location, entity.Step).GetEnumerator();
                _facadeHolder = null;
            }
        }

        public override bool Same(Item item)
        {
            var other = item as ImportItem;
            // Two import items count as the same only when their source strings are equal, so
            // items pointing at different files do not merge.
            return other != null && other._source == _source;
        }

        protected override void AssignFrom(Item item)
        {
            var importItem = (ImportItem)item;
            _source = importItem._source;
        }

        public override void Update(Entity entity, Timestep step, EntityUniverseFacade facade)
        {
            if (_runner != null)
            {
                _facadeHolder = facade;
                // Runs the iterator up to its next yield; a yielded true marks the import as done.
                _runner.MoveNext();
                if (_runner.Current)
                    _runner = null;
                _facadeHolder = null;
            }
        }

        public override void Store(Blob blob)
        {
            base.Store(blob);
            // Saved under "source", which Restore reads back with an empty-string default.
            blob.SetString("source", _source);
        }

        public override bool PlacementTilePreview(AvatarController avatar, Entity entity, Universe universe, Vector3IMap<Tile> previews)
        {
            return false;
        }

        public override ItemRenderer FetchRenderer()
        {
            return _builder.Renderer;
        }

        public override string GetItemCode()
        {
            // Prefers the code from the active configuration and falls back to the code loaded
            // into _config from the resource blob.
            return (Configuration.Code ?? _config.Code);
        }

        public override void Restore(ItemConfiguration configuration, Blob blob)
        {
            // _config is loaded only when no configuration is supplied; otherwise it keeps
            // whatever value it had before.
            if (configuration == null)
            {
                _config  = new ImportItemConfig(BlobResourceLoader.FetchBlob(GameContext.Resources, "dornenor/item/Import.config"));
            }
            Configuration = configuration ?? new ItemConfiguration(_config);
            // A blob without "source" yields an empty string, which makes ImportFromTemplate use
            // the default "importexport" file.
            _source = blob.GetString("source", "");
        }

        public override bool HasAssociatedToolComponent(Components components)
        {
            return false;
        }

    }
}
