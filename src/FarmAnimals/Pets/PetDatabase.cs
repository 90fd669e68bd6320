/*
 * Loads a pet template from every ".pet" asset and keys it by its code. A second pass then
 * attaches models from ".animalModel" assets whose type is "pet" to the template with the matching
 * code. Initialize must run before any lookup, and Validate then runs each template's own checks.
 * The dictionary serves lookup by code and filter searches, and the list serves random picks.
 * SearchByFilter turns each template that passes the filters into a spawned pet totem item and
 * adds it to a list the caller supplies.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Plukit.Base;
using Dornenor.Core;
using Dornenor.Items;
using Dornenor.Modding;
using Dornenor.Translation;
using Dornenor.Utilities;

namespace Dornenor.FarmAnimals.Pets
{
    public class PetDatabase
    {
        /// <summary>
        /// Initialize fills both collections together and Clear empties them together, so they hold
        /// the same template objects.
        /// </summary>
        private readonly Dictionary<string, PetSpecificationTemplate> _templates = new Dictionary<string, PetSpecificationTemplate>();
        private readonly List<PetSpecificationTemplate> _templatesList = new List<PetSpecificationTemplate>();

        private readonly TextFilterMatcher _textMatcher = new TextFilterMatcher();

        public void Dispose()
        {
            Clear();
        }

        /// <summary>
        /// Disposes each template before dropping the references. Only the dictionary is walked,
        /// because the list holds the same objects.
        /// </summary>
        private void Clear()
        {
            foreach (var templatePair in this._templates)
            {
                templatePair.Value.Dispose();
            }
            this._templates.Clear();
            this._templatesList.Clear();
        }

        public void Initialize()
        {
            // Clearing first lets Initialize run again without duplicate-code errors against the
            // previous load.
            Clear();
            var files = GameContext.AssetBundleManager.FindByExtension(".pet");
            foreach (var file in files)
            {
                try
                {
                    var blob = BlobResourceLoader.FetchBlob(GameContext.Resources, file);
                    var template = new PetSpecificationTemplate(file, blob);
                    Blob.Deallocate(ref blob);
                    PetSpecificationTemplate existing;
                    // The same code in two files aborts the load and names both source files. This
                    // exception is then wrapped below in a ContentBuildException for the second
                    // file.
                    if (_templates.TryGetValue(template.Code, out existing))
                    {
                        throw new Exception("A pet with code: " + template.Code + " defined in both: " + file + " and " + existing.Resource);
                    }
                    _templates.Add(template.Code, template);
                    _templatesList.Add(template);
                    GameContext.CategoryDatabase.AddCategories(template.Categories);
                }
                catch (Exception e)
                {
                    throw new ContentBuildException("Exception while parsing pet file: ", file, e);
                }
            }
            // Models are attached in a second pass, so every pet file is already loaded whatever
            // the asset order. A pet model that names an unknown code fails the load.
            var animalsWithPetModel = GameContext.AssetBundleManager.FindByExtension(".animalModel");
            foreach (var file in animalsWithPetModel)
            {
                try
                {
                    var blob = BlobResourceLoader.FetchBlob(GameContext.Resources, file);
                    // Animal model files of any other type are ignored here.
                    if (blob.GetString("type").ToLower() == "pet")
                    {
                        PetSpecificationTemplate template;
                        if(!_templates.TryGetValue(blob.GetString("code"), out template))
                            throw new Exception("A pet model tried to be added to a non-existent pet: \"" + blob.GetString("code"));
                        template.AddModel(blob);
                    }
                    Blob.Deallocate(ref blob);
                }
                catch (Exception e)
                {
                    throw new ContentBuildException("Exception while parsing animal model file: ", file, e);
                }
            }
        }

        public void Validate()
        {
            foreach (var templatePair in this._templates)
            {
                templatePair.Value.Validate();
            }
        }

# region Api

        /// <summary>
        /// Throws KeyNotFoundException for an unknown code rather than returning null.
        /// </summary>
        public PetSpecificationTemplate GetTemplate(string code)
        {
            PetSpecificationTemplate result;
            if (!this._templates.TryGetValue(code, out result))
            {
                throw new KeyNotFoundException("Unknown PetSpecification code: " + code);
            }
            return result;
        }

        /// <summary>
        /// Only templates flagged RandomPet are candidates, and the filtered list is rebuilt on
        /// every call.
        /// </summary>
        public PetSpecificationTemplate GetRandomTemplate(DeterministicRandom random)
        {
            return random.Pick(this._templatesList.Where(x => x.RandomPet).ToList());
        } 

        /// <summary>
        /// Filters apply in this order: the searchable flag (bypassed by ignoreSearchable),
        /// categories, colours, unlock state, then text. Any one category suffices, but every
        /// colour must be present, compared case-insensitively. An empty set switches that filter
        /// off. For example, colour filter {"red","spotted"} keeps a template only if its
        /// categories contain both.
        /// </summary>
        public void SearchByFilter(List<Item> outList, HashSet<string> categoryFilter, HashSet<string> colorFilter, HashSet<string> textFilter,
            TranslationMapper catMap, bool ignoreSearchable, bool buyableOnly, bool unlocksOnly, bool luckyBox)
        {
            var lang = ClientContext.LanguageDatabase;
            foreach (var templatePair in this._templates)
            {
                var template = templatePair.Value;
                if (!template.Searchable && !ignoreSearchable)
                {
                    continue;
                }
                if (categoryFilter.Count > 0)
                {
                    var matched = false;
                    foreach (var cat in categoryFilter)
                    {
                        if (template.Categories.Contains(cat))
                        {
                            matched = true;
                            break;
                        }
                    }
                    if (!matched)
                    {
                        continue;
                    }
                }
                if (colorFilter.Count > 0)
                {
                    var colorMissing = false;
                    foreach (var col in colorFilter)
                    {
                        if (!template.Categories.Contains(col, StringComparer.OrdinalIgnoreCase))
                        {
                            colorMissing = true;
                            break;
                        }
                    }
                    if (colorMissing)
                    {
                        continue;
                    }
                }

                // With unlocksOnly set, templates whose pet house tile is not in the client's
                // unlock database are dropped.
                if (unlocksOnly && !ClientContext.UnlockDatabase.Contains(template.PetHouse))
                {
                    continue;
                }

                if (textFilter.Count == 0 ||
                    this._textMatcher.Match(textFilter, template.Categories, catMap,
                        template.GetTranslatedPetHouseName(lang)))
                {
                    // Each match is turned into a PetTotem item that carries the pet house tile
                    // and the pet code.
                    var blob = BlobAllocator.Blob(true);
                    blob.SetString("kind", "dornenor.item.PetTotem");
                    blob.SetString("tile", template.PetHouse);
                    blob.SetString("petType", template.Code);

                    var item = GameContext.ItemDatabase.SpawnItem(blob, null);

                    Blob.Deallocate(ref blob);

                    // The buyable and lucky-box checks need the spawned item, so they run after
                    // spawning. Rejected items are simply not added.
                    if (!item.IncludeInFilter(buyableOnly, luckyBox))
                    {
                        continue;
                    }
                    outList.Add(item);
                }
            }
        }

#endregion
    }
}
