/*
 * Loads farm animal templates from content and hands them out by code. Initialize first reads
 * every .farmAnimal resource into a template keyed by its code. It then reads every .animalModel
 * resource and attaches each one of type animal to the template with the matching code, so
 * templates must exist before models load. A failure in either pass is rethrown as a
 * ContentBuildException that names the resource. Get turns a template into a concrete
 * specification, GetSpawnCrate builds a placer item for an animal's crate tile, and Clear disposes
 * the templates before dropping them.
 */
using System.Collections.Generic;
using Plukit.Base;
using Dornenor.Core;
using Dornenor.Items;
using Dornenor.Modding;

namespace Dornenor.FarmAnimals
{
    public class FarmAnimalDatabase
    {
        private readonly Dictionary<string, FarmAnimalSpecificationTemplate> _templates = new Dictionary<string, FarmAnimalSpecificationTemplate>();

        public void Dispose()
        {
            Clear();
        }

        public void Initialize()
        {
            Clear();

            var resources = GameContext.AssetBundleManager.FindByExtension(".farmAnimal");

            foreach (var resource in resources)
            {
                try
                {
                    var json = BlobResourceLoader.FetchBlob(GameContext.Resources, resource);
                    var next = new FarmAnimalSpecificationTemplate(resource, json);
                    Blob.Deallocate(ref json);

                    // Codes must be unique across all farm animal files; the message names both
                    // files that share the code.
                    if (_templates.ContainsKey(next.Code))
                    {
                        throw new System.Exception("Duplicate farmAnimal code: " + next.Code + " files: " + _templates[next.Code].Resource + " and " + resource);
                    }
                    _templates.Add(next.Code, next);
                }
                catch (System.Exception e)
                {
                    throw new ContentBuildException("Exception while parsing farm animal file: ", resource, e);
                }
            }

            //now, lets find all the models matching those animals
            var models = GameContext.AssetBundleManager.FindByExtension(".animalModel");
            foreach (var model in models)
            {
                try
                {
                    var modelJson = BlobResourceLoader.FetchBlob(GameContext.Resources, model);
                    // Lower-cased so that values like Animal or ANIMAL also match. Models of other
                    // types are skipped, but their blob is still released.
                    var type = modelJson.GetString("type").ToLower();
                    if (type == "animal")
                    {
                        FarmAnimalSpecificationTemplate parentAnimal;
                        // A model whose code names no loaded animal fails the whole load.
                        if (!_templates.TryGetValue(modelJson.GetString("code"), out parentAnimal))
                        {
                            throw new System.Exception("Attempted to add a animal model to a non-existent animal: " + modelJson.GetString("code"));
                        }
                        parentAnimal.AddModel(modelJson);
                    }
                    Blob.Deallocate(ref modelJson);
                }
                catch (System.Exception e)
                {
                    throw new ContentBuildException("Exception while parsing animal model file: ", model, e);
                }
            }
        }

        public void Validate()
        {
            foreach (var kvp in _templates)
            {
                kvp.Value.Validate();
            }
        }

        private void Clear()
        {
            foreach (var kvp in _templates)
            {
                kvp.Value.Dispose();
            }

            _templates.Clear();
        }

        /// <summary>
        /// Builds a new specification from the template using the caller's random source; an
        /// unknown code throws KeyNotFoundException.
        /// </summary>
        public FarmAnimalSpecification Get(string code, DeterministicRandom random)
        {
            FarmAnimalSpecificationTemplate template;
            if (!_templates.TryGetValue(code, out template))
            {
                throw new KeyNotFoundException("Unknown FarmAnimalSpecification code: " + code);
            }

            return template.Instance(random);
        }

        /// <summary>
        /// Returns the shared template itself rather than an instance. FarmAnimalSpecification uses
        /// it to resolve its template when it restores.
        /// </summary>
        internal FarmAnimalSpecificationTemplate Get(string code)
        {
            FarmAnimalSpecificationTemplate template;
            if (!_templates.TryGetValue(code, out template))
            {
                throw new KeyNotFoundException("Unknown FarmAnimalSpecification code: " + code);
            }

            return template;
        }

        public Item GetSpawnCrate(string animal)
        {
            FarmAnimalSpecificationTemplate template;
            if (_templates.TryGetValue(animal, out template))
            {
                // The temporary blob only describes the item to spawn and is released once
                // SpawnItem returns.
                var tmpBlob = BlobAllocator.Blob(true);
                tmpBlob.SetString("kind", "dornenor.item.Placer");
                tmpBlob.SetString("tile", template.CrateTile);
                var result = GameContext.ItemDatabase.SpawnItem(tmpBlob, null);
                Blob.Deallocate(ref tmpBlob);
                return result;
            }

            // An unknown animal is logged and yields Item.NullItem instead of throwing, unlike
            // Get.
            Logger.WriteLine("No spawncrate know for animal: " + animal);
            return Item.NullItem;
        }
    }
}
