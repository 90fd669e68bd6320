/*
 * Builds a wearable accessory definition from a config blob. The constructor resolves its
 * palettes, search categories, components, per-body-type alternate models and optional hair
 * replacement rules. Callers then ask for the model to use with a body type, or for the hair
 * accessory code that replaces a given hair type. At content build, Validate checks that each
 * referenced model's layers map onto the relevant body types and looks up the replacement hair
 * codes. Per-palette ItemConfiguration objects are created lazily and cached under a lock until
 * ClearAccessoryItemCache empties the cache.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Plukit.Base;
using Dornenor.Core;
using Dornenor.Items;
using Dornenor.Modding;
using Dornenor.Translation;
using Dornenor.Voxel;

namespace Dornenor.Characters
{
    public class CharacterAccessory
    {
        /// <summary>
        /// A shared instance built through the private constructor, so its collections start empty
        /// and both hair replacement dictionaries stay null; because ReplacesHair is false,
        /// GetHairFor throws for it before reaching those nulls.
        /// </summary>
        public static CharacterAccessory None = new NoAccessory();

        public string Code;
        public CharacterAccessoryKind Kind;
        public string Subcategory;

        public HashSet<string> BodyType = new HashSet<string>();
        public List<string> Palettes = new List<string>();
        public bool CharGenAvailable { get; private set; }
        public Vector3F InHandRotation { get; private set; }
        public bool Searchable { get; private set; }
        public HashSet<string> Categories { get; private set; }
        public Components Components { get; private set; }
        public int StackSizeLimit { get; private set; }
        public string DescriptionImage { get; private set; }
        public float IconScale { get; private set; }
        public bool CanBeGifted { get; private set; }

        private string _model;
        /// <summary>
        /// Maps a body type code to a model path that overrides _model; filled from "altModels",
        /// where a repeated body type makes Dictionary.Add throw and aborts construction.
        /// </summary>
        private readonly Dictionary<string, string> _bodyTypeAltModels = new Dictionary<string, string>();

        public string DefaultPalette;
        public bool Starter;
        public bool ReplacesHair;
        private readonly string _defaultHair;
        /// <summary>
        /// Both dictionaries stay null unless the config has "hairReplacements", and they are only
        /// read when ReplacesHair is true.
        /// </summary>
        private readonly Dictionary<string, string> _defaultHairReplacements;
        private readonly Dictionary<string, SpeciesHairReplacement> _speciesHairReplacements;

        /// <summary>
        /// Keyed by each hidesLayers entry's "source", which is empty when absent; entries sharing
        /// a source merge into one layer set.
        /// </summary>
        public Dictionary<string, HashSet<string>> HidesLayers = new Dictionary<string, HashSet<string>>();

        /// <summary>
        /// Lazily filled by GetItemConfiguration and also used as the lock object guarding itself.
        /// </summary>
        private readonly Dictionary<string, ItemConfiguration> _itemConfigurationByPalette = new Dictionary<string, ItemConfiguration>();

        private CharacterAccessory()
        {
        }

        public CharacterAccessory(Blob config)
        {
            Code = config.GetString("code");
            // Enum.Parse here is case-sensitive and throws for a string that is not a
            // CharacterAccessoryKind member, failing the whole accessory.
            Kind = (CharacterAccessoryKind)Enum.Parse(typeof(CharacterAccessoryKind), config.GetString("kind"));
            BodyType.AddAll(config.FetchList("bodyType").Select(x => x.GetString()));
            _model = config.GetString("model");
            foreach (var z in config.FetchList("altModels"))
            {
                _bodyTypeAltModels.Add(z.Blob().GetString("bodyType"), z.Blob().GetString("model"));
            }
            Subcategory = config.GetString("subcategory", "");
            // Explicit palettes are merged with those from the listed palette groups and then
            // sorted; the sorted order decides the fallback default palette below.
            Palettes = GameContext.PaletteDatabase.SortPalettes(
                GameContext.PaletteDatabase.AddGroupPalettes(
                    config.FetchList("palettes").Select(x => x.GetString()).ToList(),
                    config.FetchList("paletteGroups").Select(x => x.GetString())
                )
            );
            // Without a "defaultPalette" key, the first sorted palette is used, or an empty string
            // when there are none.
            DefaultPalette = config.GetString("defaultPalette", Palettes.Count > 0 ? Palettes[0] : "");
            Starter = config.GetBool("starter", false);
            Searchable = config.GetBool("searchable", true);
            Categories = new HashSet<string>();
            if (config.Contains("categories"))
            {
                foreach (var e in config.GetList("categories"))
                {
                    Categories.Add(e.GetString());
                }
            }
            // The kind is added both as written and lowercased, and every kind except Eyes and
            // None also gets "clothing"; for example, Kind Eyes with subcategory "Round" adds
            // "Eyes", "eyes" and "round" to any configured categories.
            Categories.Add(Kind.ToString());
            if (Kind != CharacterAccessoryKind.Eyes && Kind != CharacterAccessoryKind.None)
                Categories.Add("clothing");
            Categories.Add(Kind.ToString().ToLower());
            if (!Subcategory.IsNullOrEmpty()) Categories.Add(Subcategory.ToLower());

            Components = new Components();
            // Only builders whose key is present in the config as a blob produce a component; the
            // others are skipped.
            foreach (var builder in GameContext.GeneralComponentBuilders)
            {
                Blob blob;
                if (config.TryGetBlob(builder.Key, out blob))
                    Components.SetTypeless(builder.Value.Instance(blob));
            }

            if (config.Contains("inHandRotation"))
                InHandRotation = config.GetBlob("inHandRotation").GetVector3F();
            else
                InHandRotation = Vector3F.Zero;
            IconScale = (float)config.GetDouble("iconScale", 1.0);
            // Falls back to the shared default limit, and the long value is narrowed to int by the
            // cast.
            StackSizeLimit = (int)config.GetLong("stackSizeLimit", Constants.DefaultRecipeStackSizeLimit);
            DescriptionImage = config.GetString("descriptionImage", "");
            // The key's presence alone turns ReplacesHair on, even when its lists are empty.
            if (config.Contains("hairReplacements"))
            {
                _defaultHairReplacements = new Dictionary<string, string>();
                _speciesHairReplacements = new Dictionary<string, SpeciesHairReplacement>();
                ReplacesHair = true;
                _defaultHair = config.FetchBlob("hairReplacements").GetString("default");
                foreach (var e in config.FetchBlob("hairReplacements").FetchList("specific"))
                {
                    var type = e.Blob().GetString("type");
                    var code = e.Blob().GetString("code");
                    _defaultHairReplacements.Add(type, code);
                }
                // One SpeciesHairReplacement is shared by every body type in its "bodyTypes" list;
                // a body type listed twice, in the same or another entry, makes Add throw.
                foreach (var e in config.FetchBlob("hairReplacements").FetchList("species"))
                {
                    var replacement = new SpeciesHairReplacement(e.Blob());
                    foreach (var bt in e.Blob().FetchList("bodyTypes"))
                    {
                        _speciesHairReplacements.Add(bt.GetString(), replacement);
                    }
                }
            }
            CharGenAvailable = config.GetBool("availableInChargen", true);
            foreach (var e in config.FetchList("hidesLayers"))
            {
                HashSet<string> layers;
                var blob = e.Blob();
                var source = blob.GetString("source", "");
                if (!HidesLayers.TryGetValue(source, out layers))
                {
                    layers = new HashSet<string>();
                    HidesLayers.Add(source, layers);
                }
                layers.AddAll(blob.GetStringList("layers"));
            }

            CanBeGifted = config.GetBool("canBeGifted", true);
        }

        /// <summary>
        /// The null check makes a second call a no-op.
        /// </summary>
        public void Dispose()
        {
            if (Components != null)
            {
                Components.Dispose();
                Components = null;
            }
        }

        /// <summary>
        /// A species rule for the body type wins outright and applies its own fallback; otherwise
        /// the type-specific table is checked, then the default hair. For example, if body type X
        /// has a species rule mapping only "long" with default B, then GetHairFor("short", X)
        /// returns B even when the accessory-wide table maps "short".
        /// </summary>
        public string GetHairFor(string hairType, string bodyType)
        {
            if (!ReplacesHair) throw new Exception(Code + " does not replace hair.");
            SpeciesHairReplacement replacement;
            if (_speciesHairReplacements.TryGetValue(bodyType, out replacement))
            {
                return replacement.GetReplacement(hairType);
            }

            string result;
            if (_defaultHairReplacements.TryGetValue(hairType, out result)) return result;
            return _defaultHair;
        }

        public string GetModelFor(string bodyType)
        {
            string result;
            // An empty or null body type skips the lookup, which would throw on a null key, and
            // yields the base model.
            if (!bodyType.IsNullOrEmpty() && _bodyTypeAltModels.TryGetValue(bodyType, out result)) return result;
            return _model;
        }

        /// <summary>
        /// Models are loaded synchronously. The base model's layers are checked against each
        /// declared body type, or against the validation body type when none are declared. Each
        /// alternate model's layers are checked against its own body type. Any failure, including a
        /// throwing accessory lookup, is rethrown as a ContentBuildException naming this
        /// accessory's code.
        /// </summary>
        public void Validate()
        {
            try
            {
                var dict = VoxelResourceLoader.FetchLayeredVoxelObjectSync(GameContext.Resources, _model);
                if (BodyType.Count > 0)
                {
                    foreach (var bt in BodyType) GameContext.CharacterDesignDatabase.GetBodyTypeByCode(bt).ValidateLayers(dict.Keys, _model);
                }
                else GameContext.CharacterDesignDatabase.GetBodyTypeByCode(Constants.ValidationCheckBodyType).ValidateLayers(dict.Keys, _model);

                foreach (var e in _bodyTypeAltModels)
                {
                    var d = VoxelResourceLoader.FetchLayeredVoxelObjectSync(GameContext.Resources, e.Value);
                    GameContext.CharacterDesignDatabase.GetBodyTypeByCode(e.Key).ValidateLayers(d.Keys, _model);
                }

                // Empty replacement codes are skipped; the looked-up accessory is discarded, so
                // this step only has an effect when the lookup itself throws.
                if (ReplacesHair)
                {
                    foreach (var replacements in _defaultHairReplacements)
                    {
                        if (replacements.Value.IsNullOrEmpty())
                            continue;
                        GameContext.CharacterDesignDatabase.GetAccessoryByCode(replacements.Value);
                    }
                    foreach (var replacements in _speciesHairReplacements)
                    {
                        replacements.Value.Validate();
                    }
                }
            }
            catch (Exception e)
            {
                throw new ContentBuildException("Exception while validating accessory with code: " + Code, "", e);
            }
        }

        /// <summary>
        /// The lookup, creation and insertion all happen under one lock, so concurrent callers
        /// asking for the same palette receive the same instance. The icon is loaded only when a
        /// player facade exists, and it also loads inside the lock, before the instance is
        /// returned.
        /// </summary>
        public ItemConfiguration GetItemConfiguration(string palette)
        {
            ItemConfiguration result;

            lock (_itemConfigurationByPalette)
            {
                if (_itemConfigurationByPalette.TryGetValue(palette, out result)) return result;

                result = new ItemConfiguration(this, palette);

                _itemConfigurationByPalette.Add(palette, result);

                if(ClientContext.PlayerFacade != null) GameContext.CharacterDesignDatabase.LoadClothingIcon(Code, result);
            }

            return result;
        }

        /// <summary>
        /// Only Code, Subcategory and _model are set; every other field keeps its type default, so
        /// Components is null and Dispose does nothing.
        /// </summary>
        private class NoAccessory : CharacterAccessory
        {
            public NoAccessory()
            {
                Code = "dornenor.accessory.none";
                Subcategory = "";
                _model = "";
            }
        }

        public string GetTranslatedName(LanguageDatabase lang)
        {
            // The translation key is the accessory code followed by ".name"; the description uses
            // ".description" the same way.
            return lang.GetTranslationString(Code + ".name");
        }

        public string GetTranslatedDescription(LanguageDatabase lang)
        {
            return lang.GetTranslationString(Code + ".description");
        }

        /// <summary>
        /// After clearing, the next GetItemConfiguration call for each palette builds a fresh
        /// configuration, and on the client it reloads the icon.
        /// </summary>
        public void ClearAccessoryItemCache()
        {
            lock (_itemConfigurationByPalette)
            {
                _itemConfigurationByPalette.Clear();
            }
        }
    }
}
