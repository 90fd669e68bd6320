/*
 * Loads every .plant asset into plant configurations and answers lookups by plant code or by the
 * code of the tile a plant occupies. Initialize clears old state and builds the configurations in
 * parallel on the worker. It then registers them in file order, rejecting duplicate plant or tile
 * codes, registering categories and checking each plant against the tile database. Both
 * dictionaries and the cached harvestable list are filled only by Initialize, so lookups before it
 * find nothing and GetHarvestableGatherables returns null. Seed and search queries run the same
 * dictionary through include and exclude filter sets.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Plukit.Base;
using Dornenor.Collections;
using Dornenor.Items;
using Dornenor.Items.ItemComponents;
using Dornenor.Translation;
using Dornenor.Tiles;
using Dornenor.Utilities;

namespace Dornenor.Farming
{
    public sealed class PlantDatabase
    {
        /// <summary>
        /// Keyed by plant code; these configurations are owned here and disposed by Clear.
        /// </summary>
        private readonly Dictionary<string, PlantConfiguration> _definitions = new Dictionary<string, PlantConfiguration>();
        /// <summary>
        /// Same configurations keyed by their TileCode, for resolving a placed tile back to its
        /// plant; each tile code maps to exactly one plant.
        /// </summary>
        private readonly Dictionary<string, PlantConfiguration> _definitionByTileCode = new Dictionary<string, PlantConfiguration>();
        private readonly TextFilterMatcher _textMatcher = new TextFilterMatcher();

        /// <summary>
        /// Plants whose gatherable is harvestable, paired with their tile configuration; rebuilt at
        /// the end of Initialize and handed to callers by reference.
        /// </summary>
        private List<Pair<PlantConfiguration, TileConfiguration>> _harvestableGatherables;

        /// <summary>
        /// Throws on an unknown code instead of returning null; use TryGet when the code may be
        /// absent.
        /// </summary>
        public PlantConfiguration Get(string code)
        {
            PlantConfiguration result;
            if (!_definitions.TryGetValue(code, out result))
            {
                throw new Exception(string.Format(CultureInfo.InvariantCulture, "Unknown plant code: {0}", code));
            }
            return result;
        }

        public bool TryGet(string code, out PlantConfiguration result)
        {
            return _definitions.TryGetValue(code, out result);
        }

        public void Dispose()
        {
            Clear();
        }

        /// <summary>
        /// Disposes each stored configuration, then empties both maps; _harvestableGatherables is
        /// left as it is until the next Initialize rebuilds it.
        /// </summary>
        private void Clear()
        {
            foreach (var definition in _definitions)
            {
                definition.Value.Dispose();
            }

            _definitions.Clear();
            _definitionByTileCode.Clear();
        }

        public void Initialize(bool revalidate)
        {
            // Clearing first lets Initialize run again without the previous load's codes
            // triggering duplicate-code exceptions.
            Clear();
            var files = GameContext.AssetBundleManager.FindByExtension(".plant");
            var futures = new List<Plukit.Base.Future<PlantConfiguration>>();

            foreach (var entry in files)
            {
                // Per-iteration copy for the lambda, since the work runs later on the worker and
                // must see this iteration's entry.
                var entryCapture = entry;
                futures.Add(GameContext.Worker.Execute(() =>
                {
                    try
                    {
                        return new PlantConfiguration(entryCapture, revalidate);
                    }
                    catch (Exception ex)
                    {
                        // Wraps any parse failure together with the offending file, so the error
                        // points at the content that caused it.
                        throw new Dornenor.Modding.ContentBuildException("Exception while processing plant configuration file: ", entryCapture, ex);
                    }
                }));
            }

            // Results are taken in the order the files were found, so which file is reported as
            // the duplicate does not depend on worker timing.
            foreach (var future in futures)
            {
                GameContext.Worker.PumpWhileWaiting(future);

                var definition = future.Result();
                PlantConfiguration key;
                // Two files with the same plant code: the message names both sources.
                if (_definitions.TryGetValue(definition.Code, out key))
                {
                    throw new Exception(string.Format(CultureInfo.InvariantCulture, "Duplicate tile Code {0} found in {1} and {2}", definition.Code, definition.Source, key.Source));
                }
                _definitions.Add(definition.Code, definition);
            }

            // Second pass over all loaded plants; TileDatabase must already be filled because
            // Check and the harvestable list both resolve tile codes through it.
            foreach (var pair in _definitions)
            {
                GameContext.CategoryDatabase.AddCategories(pair.Value.Categories);
                PlantConfiguration except;
                // Each tile may belong to only one plant, otherwise tile-to-plant lookups would be
                // ambiguous.
                if (_definitionByTileCode.TryGetValue(pair.Value.TileCode, out except))
                {
                    throw new Exception(string.Format(CultureInfo.InvariantCulture, "Duplicate tile Code {0} found in {1} and {2}", pair.Value.TileCode, pair.Value.Source, except.Source));
                }

                _definitionByTileCode.Add(pair.Value.TileCode, pair.Value);

                Check(pair.Value);
            }

            // Cached once here so GetHarvestableGatherables does no filtering per call; the list
            // is not refreshed until the next Initialize.
            _harvestableGatherables = _definitions
                .Where((pair) => pair.Value.GatherableIsHarvestable)
                .Select((pair) => new Pair<PlantConfiguration, TileConfiguration>(pair.Value, GameContext.TileDatabase.GetTileConfiguration(pair.Value.TileCode)))
                .ToList();
        }

        /// <summary>
        /// Runs each configuration's own validation; this is separate from Initialize, which only
        /// performs the cross-database checks in Check.
        /// </summary>
        public void Validate()
        {
            foreach (var definition in _definitions)
            {
                definition.Value.Validate();
            }
        }

        /// <summary>
        /// Throws if the plant's tile is missing from TileDatabase, lacks PlantComponent, or if
        /// some growth stage could not be broken by any tool.
        /// </summary>
        private void Check(PlantConfiguration plantConfiguration)
        {
            TileConfiguration tileConfiguration;
            try
            {
                tileConfiguration = GameContext.TileDatabase.GetTileConfiguration(plantConfiguration.TileCode);
            }
            catch (Exception e)
            {
                throw new Exception("Unable to get the tileconfiguration " + plantConfiguration.TileCode + " for the plant " + plantConfiguration.Code + ": ", e);
            }

            if (!tileConfiguration.Components.Contains<Dornenor.Tiles.TileComponents.PlantComponent>())
            {
                throw new Exception("Plant tile is lacking plant component flag.");
            }

            // A plant-level IToolable covers all stages; only when there is none must each stage
            // in _stages carry its own. Example: a plant with no tool component and stages A
            // (toolable) and B (not) fails on B.
            if (!plantConfiguration.Components.Select<IToolable>().Any())
            {
                foreach (var pair in plantConfiguration._stages)
                {
                    if (!pair.Value.Components.Select<IToolable>().Any())
                    {
                        throw new Exception("Plant growth stage has no tool defined that can break it: " + plantConfiguration.Code + ":" + pair.Value.Code + ":" + pair.Value.Alt);
                    }
                }
            }
        }

        /// <summary>
        /// Only tiles whose configuration code was registered as some plant's TileCode count;
        /// unknown tiles give false here and in the IsGrowable and RequiresWatering queries.
        /// </summary>
        public bool IsPlant(Tile tile)
        {
            return _definitionByTileCode.ContainsKey(tile.Configuration.Code);
        }

        public bool IsGrowable(Tile tile)
        {
            PlantConfiguration plantConfiguration;
            return _definitionByTileCode.TryGetValue(tile.Configuration.Code, out plantConfiguration) && plantConfiguration.IsGrowable;
        }

        public bool IsGrowable(TileConfiguration tile)
        {
            PlantConfiguration plantConfiguration;
            return _definitionByTileCode.TryGetValue(tile.Code, out plantConfiguration) && plantConfiguration.IsGrowable;
        }

        public bool RequiresWatering(Tile tile)
        {
            PlantConfiguration plantConfiguration;
            return _definitionByTileCode.TryGetValue(tile.Configuration.Code, out plantConfiguration) && plantConfiguration.RequiresWatering;
        }

        /// <summary>
        /// Builds one seed item per matching plant by spawning from a temporary blob that names the
        /// plant code; items failing the buyable or lucky-box check are dropped.
        /// </summary>
        public void GetSeedsByFilter(List<Item> outList, Filters filters, Filters exclusionFilters, TranslationMapper catMap, bool ignoreSearchable, bool buyableOnly, bool unlocksOnly, bool luckyBox)
        {
            var configsByFilter = GetConfigsByFilter(filters, exclusionFilters, unlocksOnly, catMap, ignoreSearchable);

            if (configsByFilter.Count > 0)
            {
                foreach (var kvp in configsByFilter)
                {
                    var seederBlob = BlobAllocator.Blob(true);
                    seederBlob.SetString("kind", "dornenor.item.Seed");
                    seederBlob.SetString("plant", kvp.Key);
                    var item = GameContext.ItemDatabase.SpawnItem(seederBlob, null);
                    // Released right after SpawnItem on every iteration, including iterations
                    // whose item is then skipped.
                    Blob.Deallocate(ref seederBlob);

                    if (!item.IncludeInFilter(buyableOnly, luckyBox)) continue;

                    outList.Add(item);
                }
            }
        }

        /// <summary>
        /// Keeps entries passing every check in this order: searchable, exclusion filters (any hit
        /// excludes), inclusion filters, unlock state, text search. Null or empty filter sets are
        /// skipped.
        /// </summary>
        public List<KeyValuePair<string, PlantConfiguration>> GetConfigsByFilter(Filters filters, Filters exclusionFilters, bool unlocksOnly = false, TranslationMapper catMap = null, bool ignoreSearchable = false)
        {
            var lang = ClientContext.LanguageDatabase;
            return _definitions.Where(x =>
            {
                // Check if the thing is searchable
                if (!x.Value.Searchable && !ignoreSearchable) return false;

                // Check if it should be filtered out due to the exclusion list
                if (exclusionFilters.CategoryFilter != null && exclusionFilters.CategoryFilter.Count > 0)
                {
                    // Category exclusion uses plain Contains, while the color checks ignore case.
                    foreach (var filter in exclusionFilters.CategoryFilter)
                    {
                        if (x.Value.Categories.Contains(filter)) return false;
                    }
                }

                if (exclusionFilters.ColorFilter != null && exclusionFilters.ColorFilter.Count > 0)
                {
                    foreach (var cat in exclusionFilters.ColorFilter)
                    {
                        if (x.Value.Categories.Contains(cat, StringComparer.OrdinalIgnoreCase)) return false;
                    }
                }

                // The text matcher sees the categories, the category translation map and the
                // localized name, so an excluded text can match any of them.
                if (exclusionFilters.TextFilter != null && exclusionFilters.TextFilter.Count > 0)
                    if (_textMatcher.Match(exclusionFilters.TextFilter, x.Value.Categories, catMap, x.Value.GetTranslatedName(lang))) return false;


                // Check if it should be filtered out due to the inclusion list
                if (filters.CategoryFilter != null && filters.CategoryFilter.Count > 0)
                {
                    // Inclusion categories are OR: categories {fruit, herb} keep a plant tagged
                    // only herb.
                    var match = false;
                    foreach (var cat in filters.CategoryFilter)
                    {
                        if (x.Value.Categories.Contains(cat))
                        {
                            match = true;
                            break;
                        }
                    }
                    if (!match) return false;
                }

                if (filters.ColorFilter != null && filters.ColorFilter.Count > 0)
                {
                    // Colors are AND: the filter {red, green} rejects a plant tagged only red.
                    foreach (var cat in filters.ColorFilter)
                    {
                        if (!x.Value.Categories.Contains(cat, StringComparer.OrdinalIgnoreCase)) return false;
                    }

                }

                // Check if the player has discovered the thing
                if (unlocksOnly && !ClientContext.UnlockDatabase.Contains(x.Value.Code)) return false;

                // Check if the thing matches the text search
                if (filters.TextFilter != null && filters.TextFilter.Count > 0)
                    if (!_textMatcher.Match(filters.TextFilter, x.Value.Categories, catMap, x.Value.GetTranslatedName(lang)))
                        return false;

                // Return all the things
                return true;
            }).ToList();
        }

        /// <summary>
        /// Returns the cached list itself, not a copy; it is null before the first Initialize.
        /// </summary>
        public List<Pair<PlantConfiguration, TileConfiguration>> GetHarvestableGatherables()
        {
            return _harvestableGatherables;
        }

        /// <summary>
        /// Throwing counterpart of TryGetByTile, taking a configuration rather than a placed tile.
        /// </summary>
        public PlantConfiguration GetByTile(TileConfiguration tile)
        {
            PlantConfiguration result;
            if (!_definitionByTileCode.TryGetValue(tile.Code, out result))
            {
                throw new Exception(string.Format(CultureInfo.InvariantCulture, "No known plant for tile: {0}", tile.Code));
            }
            return result;
        }

        public bool TryGetByTile(Tile tile, out PlantConfiguration plantConfiguration)
        {
            return _definitionByTileCode.TryGetValue(tile.Configuration.Code, out plantConfiguration);
        }

        /// <summary>
        /// Returns true for any plant tile; the verb is the plant's alternate interact verb when it
        /// can be picked now, otherwise the Check hint key.
        /// </summary>
        public bool TryGetInteractVerb(Tile tile, out string verb)
        {
            verb = null;
            PlantConfiguration plant;
            if (!TryGetByTile(tile, out plant))
            {
                return false;
            }

            if (plant.CanBePicked(tile))
            {
                verb = plant.AltInteractVerb(tile);
            }
            else
            {
                verb = "controlHint.verb.Check";
            }

            return true;
        }

        /// <summary>
        /// GetConfigsByFilter ignores any of these sets that is null.
        /// </summary>
        public struct Filters
        {
            public HashSet<string> CategoryFilter;
            public HashSet<string> ColorFilter;
            public HashSet<string> TextFilter;
        }

        /// <summary>
        /// With the default arguments the result is an all-null Filters, which excludes and
        /// requires nothing.
        /// </summary>
        public static Filters CreateFilters(HashSet<string> categoryFilter = null, HashSet<string> colourFilter = null, HashSet<string> textFilter = null)
        {
            return new Filters {CategoryFilter = categoryFilter, ColorFilter = colourFilter, TextFilter = textFilter};
        }
    }
}
