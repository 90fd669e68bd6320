/*
 * Stands in for an item whose stored data could not be turned into a real item. It keeps a clone
 * of the wrapped item blob and writes it back on every store, so the data survives save and load.
 * Otherwise it is inert: it has no control or update behaviour, no components, cannot be gifted,
 * and matches only placeholders with an equal wrapped blob.
 */
using Plukit.Base;
using Dornenor.Client;
using Dornenor.Collections;
using Dornenor.Core;
using Dornenor.Logic;
using Dornenor.Translation;
using Dornenor.Tiles;

namespace Dornenor.Items
{
    internal sealed class PlaceholderItem : Item
    {
        /// <summary>
        /// Clone of the "item" child of the placeholder's data. Same, Store, StorePersistenceData
        /// and GetItemBlob all work from it.
        /// </summary>
        private Blob _itemBlob;
        private readonly PlaceholderItemBuilder _builder;
        private PlaceholderItemConfig _config;
        private readonly Components _dummyComponents = new Components();

        public PlaceholderItem(PlaceholderItemBuilder builder, Blob blob) : base(builder.Kind())
        {
            _builder = builder;
            // Passes a null configuration, because Restore builds its own from Placeholder.config.
            Restore(null, blob);
        }

        /// <summary>
        /// Ignores the configuration argument and reloads Placeholder.config on every call. The
        /// incoming blob must contain an "item" child, since that child is read and cloned without
        /// a check.
        /// </summary>
        public override void Restore(ItemConfiguration configuration, Blob blob)
        {
            _itemBlob = blob.GetBlob("item").Clone();
            _config = new PlaceholderItemConfig(BlobResourceLoader.FetchBlob(GameContext.Resources, "dornenor/item/Placeholder.config"));
            configuration = new ItemConfiguration(_config);
            base.Restore(configuration, blob);
        }

        public override void Store(Blob blob)
        {
            // The wrapped blob is merged back before the base data is stored, so the stored
            // placeholder still carries the original item data.
            if (_itemBlob != null) blob.FetchBlob("item").MergeFrom(_itemBlob, false);
            base.Store(blob);
        }

        public override void StorePersistenceData(Blob blob)
        {
            if (_itemBlob != null) blob.FetchBlob("item").MergeFrom(_itemBlob, false);
            base.StorePersistenceData(blob);
        }

        public override void Update(Entity entity, Timestep step, EntityUniverseFacade facade)
        {
        }

        public override void Control(Entity entity, EntityUniverseFacade facade, ControlState main, ControlState alt)
        {
        }

        /// <summary>
        /// Any other item type never matches. Two placeholders match only when their wrapped blobs
        /// are equal.
        /// </summary>
        public override bool Same(Item item)
        {
            var placeholderItem = item as PlaceholderItem;
            if (placeholderItem == null) return false;
            return _itemBlob.BlobEquals(placeholderItem.GetItemBlob());
        }

        public override ItemRenderer FetchRenderer()
        {
            return _builder.Renderer;
        }

        protected override void AssignFrom(Item item)
        {
            // Takes its blob from GetItemBlob, which returns a clone, so the two placeholders do
            // not share one blob.
            var otherItem = (PlaceholderItem)item;
            var blob = otherItem.GetItemBlob();
            if (blob == null) _itemBlob = null;
            else _itemBlob = otherItem.GetItemBlob();
        }

        public override bool PlacementTilePreview(AvatarController avatar, Entity entity, Universe universe, Vector3IMap<Tile> previews)
        {
            return false;
        }

        public override string GetItemCode()
        {
            return Configuration.Code ?? _config.Code;
        }

        /// <summary>
        /// Returns one empty Components instance owned by the item in place of configured
        /// components.
        /// </summary>
        public override Components GetComponents()
        {
            return _dummyComponents;
        }

        public override bool HasAssociatedToolComponent(Components components)
        {
            return false;
        }

        public override bool CanBeGifted()
        {
            return false;
        }

        public static string KindCode()
        {
            return "dornenor.item.Placeholder";
        }

        /// <summary>
        /// Returns a copy so that callers cannot change the stored blob.
        /// </summary>
        public Blob GetItemBlob()
        {
            return _itemBlob.Clone();
        }

        /// <summary>
        /// The translation keys are the item code followed by ".name" here and ".description"
        /// below.
        /// </summary>
        public override string GetItemTranslation(LanguageDatabase lang)
        {
            return lang.GetTranslationString(GetItemCode() + ".name");
        }

        public override string GetItemDescription(LanguageDatabase lang)
        {
            return lang.GetTranslationString(GetItemCode() + ".description");
        }
    }
}
