/*
 * Keeps three registries: item builders keyed by kind, and item and base item configurations keyed
 * by code. It turns blobs or configurations into Item instances. Initialize must run first: it
 * disposes and clears earlier contents, loads builders, and parses .item and .baseitem assets on
 * the worker. It registers them in asset order, then caches the fishable and catchable gatherable
 * lists. Each blob-based spawn resolves a kind, either from the code's configuration or from the
 * blob's own "kind", and passes the blob to that kind's builder. The spawn variants differ only in
 * how failure is reported: Item.NullItem, a placeholder item, or an exception.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Plukit.Base;
using Dornenor.Collections;
using Dornenor.Core;
using Dornenor.Logic;
using Dornenor.Modding;
using Dornenor.Tiles;
using Dornenor.Translation;
using Dornenor.Utilities;

namespace Dornenor.Items
{
    public sealed class ItemDatabase
    {
        /// <summary>
        /// Builders keyed by the string their Kind() returns; Initialize rejects a second builder
        /// with the same kind.
        /// </summary>
        private readonly Dictionary<string, IItemBuilder> _itemBuilders = new Dictionary<string, IItemBuilder>();
        /// <summary>
        /// Item configurations keyed by code; a spawn by code looks here, and the configuration's
        /// Kind then picks the builder.
        /// </summary>
        private readonly Dictionary<string, ItemConfiguration> _itemConfigurations = new Dictionary<string, ItemConfiguration>();
        /// <summary>
        /// Base item configurations keyed by code; within this class they are only searched by
        /// SearchByFilter and disposed by Clear, never looked up by a blob's code.
        /// </summary>
        private readonly Dictionary<string, BaseItemConfiguration> _baseItemConfigurations = new Dictionary<string, BaseItemConfiguration>();
        private readonly TextFilterMatcher _textMatcher = new TextFilterMatcher();
        /// <summary>
        /// Filled by Initialize from configurations whose gatherable component reports fishable;
        /// null until Initialize has run.
        /// </summary>
        private List<ItemConfiguration> _fishableGatherables;
        /// <summary>
        /// Filled by Initialize: each catchable configuration paired with the tile configuration
        /// named by its catching tile code; null until Initialize has run.
        /// </summary>
        private List<Pair<ItemConfiguration, TileConfiguration>> _catchableGatherables;

        /// <summary>
        /// Resolves the kind and builds the item, turning every failure into Item.NullItem. An
        /// unknown code or a missing builder is logged and returns it directly. A kind mismatch, a
        /// null build result or a builder exception is caught below and logged with the blob. Only
        /// a null blob escapes as an exception, because that check sits before the try.
        /// </summary>
        public Item SpawnItem(Blob blob, Item spare)
        {
            if (blob == null) throw new ArgumentNullException("blob");
            try
            {
                ItemConfiguration itemConfiguration = null;
                string kind;

                // With a code, the configuration decides the kind: a blob {code:"x"} whose
                // configuration x has Kind "k" is built by the "k" builder with configuration x
                // passed in.
                string code = blob.GetString("code", null);
                if (!code.IsNullOrEmpty())
                {
                    if (!this._itemConfigurations.TryGetValue(code, out itemConfiguration))
                    {
                        Logger.WriteLine("Attempted to spawn Item that does not exist: " + code);
                        return Item.NullItem;
                    }
                    kind = itemConfiguration.Kind;

                    // A blob may also carry a kind, but it must equal the configuration's kind
                    // exactly; a mismatch throws and ends in the catch below.
                    if (blob.Contains("kind"))
                    {
                        if (blob.GetString("kind") != kind)
                            throw new Exception("Failed to spawn item, blob kind '" + blob.GetString("kind") + "' doesn't match item configuration kind '" + kind + "'");
                    }
                }
                else
                {
                    // Without a code the blob's own kind selects the builder, and the builder
                    // receives a null configuration.
                    kind = blob.GetString("kind");
                }

                IItemBuilder itemBuilder;
                if (!this._itemBuilders.TryGetValue(kind, out itemBuilder))
                {
                    Logger.WriteLine("Attempted to spawn Item with a builder that does not exist. Code: " + code + ". Kind: " + kind);
                    return Item.NullItem;
                }

                // The spare item is handed through so the builder can reuse it; whether it does is
                // up to the builder.
                Item item = itemBuilder.Build(blob, itemConfiguration, spare);
                if (item == null) throw new Exception("Builder " + kind + " return null when building item for " + blob);
                return item;
            }
            catch (Exception ex)
            {
                string message = "Failed to Spawn Item ";
                // Converting the blob to text is guarded separately so that a failure there cannot
                // replace the original exception being logged.
                try
                {
                    message += " code:" + blob;
                }
                catch { }
                Logger.LogException(message, ex);
                return Item.NullItem;
            }
        }

        /// <summary>
        /// Like SpawnItem, but an unknown code, a missing builder or a throwing builder yields a
        /// placeholder item wrapping the original data instead of Item.NullItem. An empty blob
        /// returns Item.NullItem with no logging. A kind mismatch or a null build result still ends
        /// as a logged Item.NullItem.
        /// </summary>
        public Item SpawnItemOrReturnPlaceHolder(Blob blob, Item spare)
        {
            if (blob == null) throw new ArgumentNullException("blob");
            if (blob.IsEmpty()) return Item.NullItem;

            try
            {
                ItemConfiguration itemConfiguration = null;
                string kind;

                string code = blob.GetString("code", null);
                if (!code.IsNullOrEmpty())
                {
                    if (!this._itemConfigurations.TryGetValue(code, out itemConfiguration))
                    {
                        Logger.WriteLine("Attempted to spawn Item that does not exist: " + code + ". Replacing with a placeholder.");
                        // The placeholder builder gets a fresh blob with the original blob merged
                        // under "item" and "new" set true, with no configuration and no spare. The
                        // wrapper blob is deallocated right after Build returns.
                        var placeHolderBlob = BlobAllocator.Blob(true);
                        placeHolderBlob.FetchBlob("item").MergeFrom(blob);
                        placeHolderBlob.SetBool("new", true);
                        // The placeholder builder is read with the dictionary indexer. If it is
                        // not registered, a KeyNotFoundException reaches the outer catch and
                        // Item.NullItem is returned.
                        var placeHolderItem = this._itemBuilders[Constants.PlaceHolderItemBuilderCode].Build(placeHolderBlob, null, null);
                        Blob.Deallocate(ref placeHolderBlob);
                        return placeHolderItem;
                    }
                    kind = itemConfiguration.Kind;

                    if (blob.Contains("kind"))
                    {
                        if (blob.GetString("kind") != kind)
                            throw new Exception("Failed to spawn item, blob kind '" + blob.GetString("kind") + "' doesn't match item configuration kind '" + kind + "'");
                    }
                }
                else
                {
                    kind = blob.GetString("kind");
                }

                IItemBuilder itemBuilder;
                if (!this._itemBuilders.TryGetValue(kind, out itemBuilder))
                {
                    Logger.WriteLine("Attempted to spawn Item with a builder that does not exist. Code: " + code + ". Kind: " + kind + ". Replacing with a placeholder.");
                    var placeHolderBlob = BlobAllocator.Blob(true);
                    placeHolderBlob.FetchBlob("item").MergeFrom(blob);
                    placeHolderBlob.SetBool("new", true);
                    var placeHolderItem = this._itemBuilders[Constants.PlaceHolderItemBuilderCode].Build(placeHolderBlob, null, null);
                    Blob.Deallocate(ref placeHolderBlob);
                    return placeHolderItem;
                }

                Item item;
                // Only the builder call is wrapped here, so one item's crashing builder degrades
                // to a placeholder that keeps the item's data.
                try
                {
                    item = itemBuilder.Build(blob, itemConfiguration, spare);
                }
                catch (Exception ex)
                {
                    Logger.WriteLine("Attempted to spawn Item with a builder that crashed. Code: " + code + ". Kind: " + kind + ". Replacing with a placeholder. Exception was: " + ex);
                    var placeHolderBlob = BlobAllocator.Blob(true);
                    placeHolderBlob.FetchBlob("item").MergeFrom(blob);
                    placeHolderBlob.SetBool("new", true);
                    item = this._itemBuilders[Constants.PlaceHolderItemBuilderCode].Build(placeHolderBlob, null, null);
                    Blob.Deallocate(ref placeHolderBlob);
                }
                
                // A null result, including one from the placeholder builder, still throws and ends
                // as Item.NullItem in the outer catch.
                if (item == null) throw new Exception("Builder " + kind + " return null when building item for " + blob);
                return item;
            }
            catch (Exception ex)
            {
                string message = "Failed to Spawn Item ";
                try
                {
                    message += " code:" + blob;
                }
                catch { }
                Logger.LogException(message, ex);
                return Item.NullItem;
            }
        }

        /// <summary>
        /// Reads quantity (default 1) and deletes it from the caller's blob before spawning, so the
        /// blob is changed by the call. A failed spawn still yields a stack built from
        /// Item.NullItem with that quantity.
        /// </summary>
        public ItemStack SpawnItemStack(Blob blob, Item spare)
        {
            int quantity = (int)blob.GetLong("quantity", 1);
            blob.Delete("quantity");
            var item = this.SpawnItem(blob, spare);

            return new ItemStack(item, quantity);
        }


        /// <summary>
        /// Strict variant with the same kind resolution as SpawnItem but no catch. A null or empty
        /// blob, unknown code, kind mismatch, missing builder, builder exception or null result all
        /// propagate to the caller.
        /// </summary>
        public Item SpawnItemOrThrow(Blob blob, Item spare)
        {
            if (blob == null) throw new ArgumentNullException("blob");
            if (blob.IsEmpty()) throw new Exception("Cannot spawn an item from an empty blob");

            ItemConfiguration itemConfiguration = null;
            string kind;

            string code = blob.GetString("code", null);
            if (!code.IsNullOrEmpty())
            {
                if (!this._itemConfigurations.TryGetValue(code, out itemConfiguration))
                {
                    throw new Exception("Attempted to spawn Item with unknown code: " + code);
                }
                kind = itemConfiguration.Kind;

                if (blob.Contains("kind"))
                {
                    if (blob.GetString("kind") != kind)
                        throw new Exception("Failed to spawn item, blob kind '" + blob.GetString("kind") + "' doesn't match item configuration kind '" + kind + "'");
                }
            }
            else
            {
                kind = blob.GetString("kind");
            }

            IItemBuilder itemBuilder;
            if (!this._itemBuilders.TryGetValue(kind, out itemBuilder))
            {
                throw new Exception("Attempted to spawn Item with a builder that does not exist. Code: " + code + ". Kind: " + kind);
            }

            Item item = itemBuilder.Build(blob, itemConfiguration, spare);
            if (item == null) throw new Exception("Builder " + kind + " return null when building item for " + blob);
            return item;
        }

        /// <summary>
        /// Same quantity handling as SpawnItemStack, including deleting quantity from the blob, but
        /// any spawn failure throws.
        /// </summary>
        public ItemStack SpawnItemStackOrThrow(Blob blob, Item spare)
        {
            int quantity = (int)blob.GetLong("quantity", 1);
            blob.Delete("quantity");
            var item = this.SpawnItemOrThrow(blob, spare);

            return new ItemStack(item, quantity);
        }

        /// <summary>
        /// Returns a lazily evaluated query, so the dictionary is scanned each time the result is
        /// enumerated and reflects its contents at that moment.
        /// </summary>
        public IEnumerable<KeyValuePair<string, ItemConfiguration>> GetConfigsByKind(string kind)
        {
            return this._itemConfigurations.Where(x => x.Value.Kind == kind);
        }

        public void Dispose()
        {
            this.Clear();
        }

        /// <summary>
        /// Disposes every builder, item configuration and base item configuration, then empties
        /// each dictionary. The cached gatherable lists are not touched here; the next Initialize
        /// replaces them.
        /// </summary>
        private void Clear()
        {
            foreach (KeyValuePair<string, IItemBuilder> itemBuilder in this._itemBuilders)
            {
                itemBuilder.Value.Dispose();
            }
            this._itemBuilders.Clear();

            foreach (var itemConfiguration in this._itemConfigurations) itemConfiguration.Value.Dispose();
            this._itemConfigurations.Clear();

            foreach (var baseItemConfiguration in this._baseItemConfigurations) baseItemConfiguration.Value.Dispose();
            this._baseItemConfigurations.Clear();
        }

        /// <summary>
        /// Rebuilds the whole database. With revalidate, a configuration without a builder throws,
        /// and the leftover check runs at the end. Builders must be registered before
        /// configurations are checked against them. The gatherable caches are derived only after
        /// every item configuration is registered.
        /// </summary>
        public void Initialize(bool revalidate, bool disposeDrawables)
        {
            this.Clear();

            // Each builder is loaded, then registered under its kind; a repeated kind throws and
            // stops initialization.
            foreach (IItemBuilder itemBuilder in Loader.Instance<IItemBuilder>())
            {
                itemBuilder.Load();

                if (this._itemBuilders.ContainsKey(itemBuilder.Kind())) throw new Exception("Duplicate item builder kind: " + itemBuilder.Kind());
                this._itemBuilders.Add(itemBuilder.Kind(), itemBuilder);
            }

            // Each .item asset is parsed on the worker; a failure is wrapped in a
            // ContentBuildException naming the file.
            var itemAssets = GameContext.AssetBundleManager.FindByExtension(".item");
            var itemConfigurationFutures = new List<Future<ItemConfiguration>>();
            foreach (string itemAsset in itemAssets)
            {
                // Each task captures its own asset path through this local.
                var fileCapture = itemAsset;
                itemConfigurationFutures.Add(GameContext.Worker.Execute(() =>
                {
                    try
                    {
                        var blob = BlobResourceLoader.FetchBlob(GameContext.Resources, fileCapture);
                        // disposeDrawables is passed only to item configurations; base item
                        // configurations receive just revalidate.
                        var itemConfiguration = new ItemConfiguration(blob, revalidate, disposeDrawables);
                        Blob.Deallocate(ref blob);
                        return itemConfiguration;
                    }
                    catch (Exception ex)
                    {
                        throw new ContentBuildException("Exception while loading .item file: " , fileCapture, ex);
                    }
                }));
            }

            // Futures are consumed in submission order, pumping the worker while waiting.
            // Registration order, and which duplicate is reported first, therefore follow the
            // asset list rather than completion order.
            foreach (Future<ItemConfiguration> itemConfigurationFuture in itemConfigurationFutures)
            {
                GameContext.Worker.PumpWhileWaiting(itemConfigurationFuture);
                ItemConfiguration itemConfiguration = itemConfigurationFuture.Result();
                if (this._itemConfigurations.ContainsKey(itemConfiguration.Code)) throw new Exception("Duplicate definition of item with code: " + itemConfiguration.Code);
                // Without revalidate, the missing builder is only logged and the configuration is
                // still added below; spawning it later fails at the builder lookup.
                if (!this._itemBuilders.ContainsKey(itemConfiguration.Kind))
                {
                    if (revalidate) throw new Exception("Unable to find builder for item: " + itemConfiguration.Code + ". Kind: " + itemConfiguration.Kind);
                    Logger.WriteLine("Unable to find builder for item: " + itemConfiguration.Code + ". Kind: " + itemConfiguration.Kind + ". skipped.");
                }

                this._itemConfigurations.Add(itemConfiguration.Code, itemConfiguration);
                // Every category the configuration declares is registered with the shared category
                // database.
                GameContext.CategoryDatabase.AddCategories(itemConfiguration.Categories);
            }

            var baseItemAssets = GameContext.AssetBundleManager.FindByExtension(".baseitem");
            var baseItemConfigurationFutures = new List<Future<BaseItemConfiguration>>();
            foreach (string baseItemAsset in baseItemAssets)
            {
                var fileCapture = baseItemAsset;
                baseItemConfigurationFutures.Add(GameContext.Worker.Execute(() =>
                {
                    try
                    {
                        var blob = BlobResourceLoader.FetchBlob(GameContext.Resources, fileCapture);
                        return new BaseItemConfiguration(blob, revalidate);
                    }
                    catch (Exception ex)
                    {
                        throw new ContentBuildException("Exception while loading .baseitem file: ", fileCapture, ex);
                    }
                }));
            }

            foreach (Future<BaseItemConfiguration> baseItemConfigurationFuture in baseItemConfigurationFutures)
            {
                GameContext.Worker.PumpWhileWaiting(baseItemConfigurationFuture);
                BaseItemConfiguration baseItemConfiguration = baseItemConfigurationFuture.Result();
                // Base item codes are checked for duplicates only among base items, not against
                // item codes.
                if (this._baseItemConfigurations.ContainsKey(baseItemConfiguration.Code)) throw new Exception("Duplicate definition of baseitem with code: " + baseItemConfiguration.Code);
                this._baseItemConfigurations.Add(baseItemConfiguration.Code, baseItemConfiguration);
                GameContext.CategoryDatabase.AddCategories(baseItemConfiguration.Categories);
            }

            // Built after all configurations are in place. The catchable list also resolves each
            // catching tile through TileDatabase now, so each pair holds whatever that lookup
            // returned during Initialize.
            _fishableGatherables = this._itemConfigurations
                .Where(pair =>
                {
                    var gatherableComponent = pair.Value.Components.GetOrDefault<Gatherables.GatherableComponent>();
                    return gatherableComponent != null && gatherableComponent.IsFishable();
                })
                .Select(pair => pair.Value).ToList();
            _catchableGatherables = this._itemConfigurations
                .Where(pair =>
                {
                    var gatherableComponent = pair.Value.Components.GetOrDefault<Gatherables.GatherableComponent>();
                    return gatherableComponent != null && gatherableComponent.IsCatchable();
                })
                .Select(pair => {
                    // Get is reached only for configurations the Where above kept, so the
                    // component is present.
                    var gatherableComponent = pair.Value.Components.Get<Gatherables.GatherableComponent>();
                    var config = gatherableComponent.Catching;
                    var catchingTile = GameContext.TileDatabase.GetTileConfiguration(config.TileCode);
                    return new Pair<ItemConfiguration, TileConfiguration>(pair.Value, catchingTile);
                }).ToList();

            // Runs last because a leftover may name any item code, and all codes must be
            // registered first.
            if (revalidate) this.CheckLeftOverItems();
        }

        /// <summary>
        /// Spawns each configured leftover through SpawnItem. SpawnItem reports failure as
        /// Item.NullItem instead of throwing, so the result is compared against it and turned into
        /// an exception naming the owning item.
        /// </summary>
        private void CheckLeftOverItems()
        {
            foreach (KeyValuePair<string, ItemConfiguration> itemConfiguration in this._itemConfigurations)
            {
                if (itemConfiguration.Value.LeftOver != null)
                {
                    var item = this.SpawnItem(itemConfiguration.Value.LeftOver, null);
                    if (item == null || item == Item.NullItem) throw new Exception("Failed to spawn the LeftOver for Item with code: " + itemConfiguration.Key);
                }
            }
        }

        /// <summary>
        /// Keeps configurations whose categories contain the given one and picks the one at index
        /// random.Next(count); with three matches the index comes from Next(3). No match returns
        /// Item.NullItem with a null configuration. The pick depends on the dictionary's
        /// enumeration order as well as on the random sequence.
        /// </summary>
        public Pair<Item, ItemConfiguration> SpawnRandomItemWithCategory(DeterministicRandom random, string category)
        {
            List<ItemConfiguration> validItems = this._itemConfigurations.Values.Where(x => x.Categories.Contains(category)).ToList();
            if (validItems.Count == 0) return new Pair<Item, ItemConfiguration>(Item.NullItem, null);
            
            ItemConfiguration itemConfiguration = validItems[random.Next(validItems.Count)];

            return new Pair<Item, ItemConfiguration>(this.InstanceFromItemConfiguration(itemConfiguration), itemConfiguration);
        }

        public Pair<Item, ItemConfiguration> SpawnRandomItemWithCategories(DeterministicRandom random, HashSet<string> categories)
        {
            // A configuration matches only if it has every requested category; an empty set
            // matches all configurations.
            List<ItemConfiguration> validItems = this._itemConfigurations.Values.Where(x => x.Categories.IsSupersetOf(categories)).ToList();
            if (validItems.Count == 0) return new Pair<Item, ItemConfiguration>(Item.NullItem, null);

            ItemConfiguration itemConfiguration = validItems[random.Next(validItems.Count)];

            return new Pair<Item, ItemConfiguration>(this.InstanceFromItemConfiguration(itemConfiguration), itemConfiguration);
        }

        public Pair<Item, ItemConfiguration> SpawnRandomItemOrTileWithCategory(DeterministicRandom random, string category)
        {
            // Item and tile configurations share one list, so each candidate has equal weight
            // whatever its type: with 2 items and 3 tiles, 3 of the 5 indices give a tile.
            var validConfigurations = new List<object>();
            validConfigurations.AddAll(this._itemConfigurations.Values.Where(x => x.Categories.Contains(category)).ToList());
            validConfigurations.AddAll(GameContext.TileDatabase.GetAllTileConfigurationsWithCategory(category));

            if (validConfigurations.Count == 0) return new Pair<Item, ItemConfiguration>(Item.NullItem, null);

            object config = validConfigurations[random.Next(validConfigurations.Count)];
            var itemConfiguration = config as ItemConfiguration;
            if (itemConfiguration != null) {
                return new Pair<Item, ItemConfiguration>(this.InstanceFromItemConfiguration(itemConfiguration), itemConfiguration);
            }

            // A tile pick becomes a placer item by spawning a kind-and-tile blob like the one
            // TilePlacerItemBuilder.FromMaterial builds. The configuration returned is whatever
            // the spawned item reports.
            var blob = BlobAllocator.Blob(true);
            blob.SetString("kind", "dornenor.item.Placer");
            blob.SetString("tile", ((TileConfiguration)config).Code);

            var item = this.SpawnItem(blob, null);
            Blob.Deallocate(ref blob);

            return new Pair<Item, ItemConfiguration>(item, item.Configuration);
        }

        /// <summary>
        /// Same selection as the category-set variant, plus tiles. onlyMarketSearchable keeps only
        /// items whose pricing component is both listed in the catalogue and buyable, and the flag
        /// is passed on to the tile database for tiles.
        /// </summary>
        public Pair<Item, ItemConfiguration> SpawnRandomItemOrTileWithCategories(DeterministicRandom random, HashSet<string> categories, bool onlyMarketSearchable)
        {
            var validConfigurations = new List<object>();
            validConfigurations.AddAll(this._itemConfigurations.Values.Where(x => 
            {
                if (!x.Categories.IsSupersetOf(categories))
                    return false;
                else if (!onlyMarketSearchable)
                    return true;
                else if (!x.Components.Contains<Items.ItemComponents.PricingComponent>())
                    return false;
                else {
                    var pricingComponent = x.Components.Get<Items.ItemComponents.PricingComponent>();
                    return pricingComponent.AppearsInCatalogue && pricingComponent.Buyable;
                }
            }).ToList());
            validConfigurations.AddAll(GameContext.TileDatabase.GetAllTileConfigurationsWithCategories(categories, onlyMarketSearchable).ToList());

            if (validConfigurations.Count == 0) return new Pair<Item, ItemConfiguration>(Item.NullItem, null);

            object config = validConfigurations[random.Next(validConfigurations.Count)];
            var itemConfiguration = config as ItemConfiguration;
            if (itemConfiguration != null) {
                return new Pair<Item, ItemConfiguration>(this.InstanceFromItemConfiguration(itemConfiguration), itemConfiguration);
            }

            var blob = BlobAllocator.Blob(true);
            blob.SetString("kind", "dornenor.item.Placer");
            blob.SetString("tile", ((TileConfiguration)config).Code);

            var item = this.SpawnItem(blob, null);
            Blob.Deallocate(ref blob);

            return new Pair<Item, ItemConfiguration>(item, item.Configuration);

        }

        /// <summary>
        /// Builds a default item from a configuration, using an empty scratch blob and no spare. A
        /// base item configuration reaches the builder as a null ItemConfiguration. A missing
        /// builder returns Item.NullItem without logging; a builder exception or null result is
        /// logged and also returns Item.NullItem.
        /// </summary>
        public Item InstanceFromItemConfiguration(BaseItemConfiguration config)
        {
            IItemBuilder builder;
            if (!this._itemBuilders.TryGetValue(config.Kind, out builder)) return Item.NullItem;

            var itemconfig = config as ItemConfiguration;

            var scratchBlob = BlobAllocator.Blob(true);
            try
            {
                var item = builder.Build(scratchBlob, itemconfig, null);
                if (item == null) throw new Exception("Builder " + config.Kind + " return null when building item for " + scratchBlob);
                return item;
            }
            catch (Exception e)
            {
                Logger.LogException(e);
            }
            finally
            {
                // Runs on every path, including the successful return, so the scratch blob is
                // released each time.
                Blob.Deallocate(ref scratchBlob);
            }
            return Item.NullItem;
        }

        /// <summary>
        /// Appends to outList without clearing it: base item configurations first, then item
        /// configurations. Each candidate is instantiated through InstanceFromItemConfiguration and
        /// kept only if IncludeInFilter accepts it. A null filter set throws
        /// NullReferenceException, and an empty set disables its filter.
        /// </summary>
        public void SearchByFilter(List<Item> outList, HashSet<string> categoryFilter, HashSet<string> colorFilter, HashSet<string> textFilter, TranslationMapper catMap, bool ignoreSearchable, bool buyableOnly, bool unlockedOnly, bool luckyBox)
        {
            if (outList == null) throw new NullReferenceException("outList");
            if (categoryFilter == null) throw new NullReferenceException("categoryFilter");
            if (colorFilter == null) throw new NullReferenceException("colorFilter");
            if (textFilter == null) throw new NullReferenceException("textFilter");
            LanguageDatabase languageDatabase = ClientContext.LanguageDatabase;

            foreach (KeyValuePair<string, BaseItemConfiguration> itemConfigurationPair in this._baseItemConfigurations)
            {
                BaseItemConfiguration itemConfiguration = itemConfigurationPair.Value;

                // Configurations marked not searchable are skipped unless ignoreSearchable is set.
                if (!itemConfiguration.Searchable && !ignoreSearchable)
                {
                    continue;
                }

                // The category filter is an OR: {"a","b"} keeps a configuration that lists only
                // "b".
                if (categoryFilter.Count > 0)
                {
                    bool found = false;
                    foreach (string category in categoryFilter)
                        if (itemConfiguration.Categories.Contains(category))
                        {
                            found = true;
                            break;
                        }

                    if (!found)
                    {
                        continue;
                    }
                }

                // The color filter is an AND, matched case-insensitively against the categories:
                // {"red","blue"} drops a configuration that has only "Red".
                if (colorFilter.Count > 0)
                {
                    bool missingColor = false;
                    foreach (string color in colorFilter)
                        if (!itemConfiguration.Categories.Contains(color, StringComparer.OrdinalIgnoreCase))
                        {
                            missingColor = true;
                            break;
                        }

                    if (missingColor)
                    {
                        continue;
                    }
                }

                if (unlockedOnly && !ClientContext.UnlockDatabase.Contains(itemConfiguration.Code))
                {
                    continue;
                }

                // Text matching receives the categories, the category translation map and the name
                // translated through the client language database.
                if (textFilter.Count == 0 || this._textMatcher.Match(textFilter, itemConfiguration.Categories, catMap, itemConfiguration.GetTranslatedName(languageDatabase)))
                {
                    // Each candidate is instantiated before IncludeInFilter decides on it, so
                    // rejected items are still built.
                    var item = GameContext.ItemDatabase.InstanceFromItemConfiguration(itemConfiguration);
                    if (!item.IncludeInFilter(buyableOnly, luckyBox))
                    {
                        continue;
                    }
                    outList.Add(item);
                }
            }

            // Applies the same filter sequence as above to the item configurations.
            foreach (var itemConfigurationPair in this._itemConfigurations)
            {
                ItemConfiguration itemConfiguration = itemConfigurationPair.Value;

                if (!itemConfiguration.Searchable && !ignoreSearchable)
                {
                    continue;
                }

                if (categoryFilter.Count > 0)
                {
                    bool found = false;
                    foreach (string category in categoryFilter)
                        if (itemConfiguration.Categories.Contains(category))
                        {
                            found = true;
                            break;
                        }

                    if (!found)
                    {
                        continue;
                    }
                }

                if (colorFilter.Count > 0)
                {
                    bool missingColor = false;
                    foreach (string color in colorFilter)
                        if (!itemConfiguration.Categories.Contains(color, StringComparer.OrdinalIgnoreCase))
                        {
                            missingColor = true;
                            break;
                        }

                    if (missingColor)
                    {
                        continue;
                    }
                }

                if (unlockedOnly && !ClientContext.UnlockDatabase.Contains(itemConfiguration.Code))
                {
                    continue;
                }

                if (textFilter.Count == 0 || this._textMatcher.Match(textFilter, itemConfiguration.Categories, catMap, itemConfiguration.GetTranslatedName(languageDatabase)))
                {
                    var item = GameContext.ItemDatabase.InstanceFromItemConfiguration(itemConfiguration);
                    if (!item.IncludeInFilter(buyableOnly, luckyBox))
                    {
                        continue;
                    }
                    outList.Add(item);
                }
            }
        }

        /// <summary>
        /// Returns the configurations whose component set contains TComponent; the list is sized
        /// for every configuration up front.
        /// </summary>
        public List<ItemConfiguration> SearchByComponent<TComponent>() where TComponent : class
        {
            var result = new List<ItemConfiguration>(this._itemConfigurations.Count);
            foreach (var entry in this._itemConfigurations)
                if (entry.Value.Components.Contains<TComponent>())
                    result.Add(entry.Value);
            return result;
        }

        /// <summary>
        /// Returns the cached list itself, so a caller's changes affect every later caller until
        /// the next Initialize.
        /// </summary>
        public List<ItemConfiguration> GetFishableGatherables()
        {
            return this._fishableGatherables;
        }

        public List<Pair<ItemConfiguration, TileConfiguration>> GetCatchableGatherables()
        {
            return this._catchableGatherables;
        }
    }
}
