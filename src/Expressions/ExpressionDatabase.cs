/*
 * Loads expression animations from .expression assets and picks mood accessories and expressions
 * for characters. ExpressionDatabase parses each file on a worker into an ExpressionDefinition, a
 * list of voxel frames with a frame time, and indexes it by code and by optional alias.
 * MoodDefinition reads per-mood name lists from a config blob, with optional per-model overrides.
 * TryPickMood draws one accessory and one expression name from these lists with a
 * DeterministicRandom.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Plukit.Base;
using Dornenor.Core;
using Dornenor.Draw;
using Dornenor.Logic;
using Dornenor.Modding;
using Dornenor.Voxel;

namespace Dornenor.Expressions
{
    public sealed class ExpressionDatabase
    {
        private readonly Dictionary<string, ExpressionDefinition> _expressionDefinitions = new Dictionary<string, ExpressionDefinition>();
        /// <summary>
        /// Alias to code; only non-empty aliases are stored.
        /// </summary>
        private readonly Dictionary<string, string> _expressionAliases = new Dictionary<string, string>();
        /// <summary>
        /// The same aliases in the order their files were collected, returned by
        /// GetExpressionAliases.
        /// </summary>
        private readonly List<string> _aliases = new List<string>();

        /// <summary>
        /// Runs on a worker thread; the blob is released right after ExpressionDefinition has read
        /// it.
        /// </summary>
        private static ExpressionDefinition ParseExpression(string resource, bool revalidate, bool serverMode)
        {
            var blob = BlobResourceLoader.FetchBlob(GameContext.Resources, resource);
            var definition = new ExpressionDefinition(blob, revalidate, serverMode);
            Blob.Deallocate(ref blob);

            return definition;
        }

        /// <summary>
        /// One worker task per file, with results gathered in file order; codes and non-empty
        /// aliases must be unique across files or loading throws.
        /// </summary>
        public void Initialize(bool revalidate, bool serverMode)
        {
            _expressionDefinitions.Clear();
            _expressionAliases.Clear();
            _aliases.Clear();

            var files = GameContext.AssetBundleManager.FindByExtension(".expression");
            var futures = new List<Future<ExpressionDefinition>>();

            foreach (var file in files)
            {
                var fileCapture = file;

                var future = GameContext.Worker.Execute(() =>
                {
                    try
                    {
                        return ParseExpression(fileCapture, revalidate, serverMode);
                    }
                    catch (Exception e)
                    {
                        throw new ContentBuildException("Exception while parsing expression definitions: ", fileCapture, e);
                    }
                });

                futures.Add(future);
            }

            foreach (var future in futures)
            {
                GameContext.Worker.PumpWhileWaiting(future);

                var definition = future.Result();

                if (_expressionDefinitions.ContainsKey(definition.Code)) throw new Exception("Duplicate expression code: " + definition.Code);
                // An empty alias is never stored, so any number of expressions may leave alias
                // out.
                if (_expressionAliases.ContainsKey(definition.Alias)) throw new Exception("Duplicate expression alias: " + definition.Alias);

                _expressionDefinitions.Add(definition.Code, definition);

                if (!String.IsNullOrEmpty(definition.Alias))
                {
                    _expressionAliases.Add(definition.Alias, definition.Code);
                    _aliases.Add(definition.Alias);
                }
            }
        }

        public bool TryGetExpression(string code, out ExpressionDefinition expression)
        {
            return _expressionDefinitions.TryGetValue(code, out expression);
        }

        /// <summary>
        /// Resolves alias to code, then code to definition; expression stays null if either step
        /// fails.
        /// </summary>
        public bool TryGetExpressionByAlias(string alias, out ExpressionDefinition expression)
        {
            expression = null;

            string code;
            return _expressionAliases.TryGetValue(alias, out code) && _expressionDefinitions.TryGetValue(code, out expression);
        }

        /// <summary>
        /// Returns the database's own list, which Initialize clears and refills in place.
        /// </summary>
        public List<string> GetExpressionAliases()
        {
            return _aliases;
        }
    }

    public sealed class ExpressionDefinition
    {
        /// <summary>
        /// Seconds per frame used when frameTime is missing.
        /// </summary>
        public const float DefaultFrameDisplaySeconds = 0.13f;

        public string Code { get; private set; }
        public string Alias { get; private set; }
        public bool Loop { get; private set; }
        public float FrameTime { get; private set; }

        public Drawable[] Frames { get; private set; }

        /// <summary>
        /// In server mode without revalidate no models are loaded: each frame name adds a null
        /// entry, so Frames has one null slot per listed frame. Otherwise a frame that fails to
        /// load is logged and skipped, so Frames can be shorter than the frames list, or empty.
        /// </summary>
        public ExpressionDefinition(Blob config, bool revalidate, bool serverMode)
        {
            Code = config.GetString("code");
            Alias = config.GetString("alias", "");
            Loop = config.GetBool("loop", true);
            FrameTime = (float)config.GetDouble("frameTime", DefaultFrameDisplaySeconds);

            var frameList = new List<Drawable>();

            foreach (var str in config.GetStringList("frames"))
            {
                try
                {
                    frameList.Add((!revalidate) && serverMode ? null : VoxelResourceLoader.FetchVoxelDrawableSync(GameContext.Resources, str));
                }
                catch (Exception e)
                {
                    Logger.LogException("Expression " + Code + " failed to load expression model: " + str, e);
                }
            }

            // An empty frame list is only logged; the definition is still built.
            if (!(frameList.Count > 0)) Logger.WriteLine("Expression " + Code + " has no frames");

            Frames = frameList.ToArray();
        }
    }

    public static class MoodsHelper
    {
        /// <summary>
        /// Matches enum names case-insensitively; Enum.Parse throws for a name that is not a Moods
        /// member.
        /// </summary>
        public static Moods FromString(string value)
        {
            return (Moods)Enum.Parse(typeof(Moods), value, true);
        }
    }


    /// <summary>
    /// Per-mood lists of accessory names (Moods) and expression codes (Expressions), plus optional
    /// per-model lists that replace the accessories.
    /// </summary>
    public class MoodDefinition
    {
        private readonly MoodValues _defaultMoods;
        private readonly Dictionary<string, MoodValues> _moodOverrides;

        /// <summary>
        /// Gives every mood an empty accessory list and an empty expression list, so until
        /// AddMoodOverride is used, TryPickMood returns false with empty strings.
        /// </summary>
        public MoodDefinition()
        {
            _defaultMoods = new MoodValues();
            _moodOverrides = new Dictionary<string, MoodValues>();
        }

        public MoodDefinition(string file, Blob config) : this()
        {
            var moodsBlob = config.FetchBlob("moods");
            foreach (var mood in moodsBlob.KeyValueIteratable)
            {
                Moods moodType;
                // Keys that are not Moods names (compared case-insensitively) are skipped without
                // error.
                if (!Enum.TryParse(mood.Key, true, out moodType)) continue;
                _defaultMoods.Moods[moodType].AddRange(from x in mood.Value.List() select x.GetString());
            }

            if (config.Contains("expressions"))
            {
                var expressionsBlob = config.GetBlob("expressions");
                foreach (var mood in expressionsBlob.KeyValueIteratable)
                {
                    Moods moodType;
                    if (!Enum.TryParse(mood.Key, true, out moodType)) continue;
                    _defaultMoods.Expressions[moodType].AddRange(from x in mood.Value.List() select x.GetString());
                }
            }
            else
            {
                // If the file lists no expressions at all, every mood falls back to the
                // conventional code "dornenor.expression.<Mood>".
                foreach (var mood in MoodValues.MoodEnumValues) AddDefaultExpression(_defaultMoods, mood);
            }

            if (!config.Contains("moodOverrides")) return;

            // A fresh map keyed by model path; a model listed twice throws and names the file.
            _moodOverrides = new Dictionary<string, MoodValues>();
            var moodOverrides = config.GetList("moodOverrides");
            foreach (var overriderEntry in moodOverrides)
            {
                var overrider = overriderEntry.Blob();
                var overrideModelPath = overrider.GetString("model");
                if (_moodOverrides.ContainsKey(overrideModelPath)) throw new Exception("Duplicate model " + overrideModelPath + " in moodOverrides for file: " + file);

                var moodOverride = new MoodValues();
                if (overrider.Contains("moods"))
                {
                    var overrideMoodsBlob = overrider.GetBlob("moods");
                    foreach (var mood in overrideMoodsBlob.KeyValueIteratable)
                    {
                        Moods moodType;
                        if (!Enum.TryParse(mood.Key, true, out moodType)) continue;
                        // Repeated names in an override list are dropped; the default lists above
                        // keep them.
                        moodOverride.Moods[moodType].AddRange((from x in mood.Value.List() select x.GetString()).Distinct());
                    }
                }
                _moodOverrides.Add(overrideModelPath, moodOverride);
            }
        }

        /// <summary>
        /// Leaves a mood that already has expressions untouched.
        /// </summary>
        private static void AddDefaultExpression(MoodValues values, Moods mood)
        {
            if (values.Expressions[mood].Count > 0) return;
            values.Expressions[mood].Add("dornenor.expression." + mood);
        }

        /// <summary>
        /// The expression always comes from the default lists. The accessory list is replaced by
        /// the override for model only when that override has names for this mood. Returns false
        /// when no accessory is available, but expression is still set. Example: defaults hold
        /// three accessories for a mood and the override for model m holds two, so with model m one
        /// of the two is picked; for a mood the override leaves empty, one of the three is picked.
        /// </summary>
        public bool TryPickMood(Moods mood, DeterministicRandom random, out string accessory, out string expression, string model = null)
        {
            accessory = "";
            expression = _defaultMoods.Expressions[mood].Count > 0 ? random.Pick(_defaultMoods.Expressions[mood]) : "";

            List<string> moodList;
            MoodValues modelMoods;
            if (_moodOverrides != null && !String.IsNullOrEmpty(model) && _moodOverrides.TryGetValue(model, out modelMoods) && modelMoods.Moods[mood].Count > 0) moodList = modelMoods.Moods[mood];
            else moodList = _defaultMoods.Moods[mood];

            if (!(moodList.Count > 0)) return false;

            accessory = random.Pick(moodList);

            return true;
        }

        /// <summary>
        /// Adds an override read like a moodOverrides entry; Dictionary.Add throws if the model
        /// already has one.
        /// </summary>
        public void AddMoodOverride(Blob config)
        {
            var newOverride = new MoodValues();

            foreach (var key in config.GetBlob("moods").KeyValueIteratable)
            {
                Moods moodType;
                if (!Enum.TryParse(key.Key, true, out moodType)) continue;
                newOverride.Moods[moodType].AddRange(key.Value.List().Select(x => x.GetString()).Distinct());
            }

            _moodOverrides.Add(config.GetString("model"), newOverride);
        }

        /// <summary>
        /// Holds both per-mood maps, pre-filled with every Moods value, so a lookup by any mood
        /// never misses.
        /// </summary>
        private class MoodValues
        {
            /// <summary>
            /// Every Moods value, used to pre-fill each instance and to add the default
            /// expressions.
            /// </summary>
            internal static readonly Moods[] MoodEnumValues = Enum.GetValues(typeof(Moods)).Cast<Moods>().ToArray();

            internal readonly Dictionary<Moods, List<string>> Moods;
            internal readonly Dictionary<Moods, List<string>> Expressions;

            public MoodValues()
            {
                Moods = new Dictionary<Moods, List<string>>();
                Expressions = new Dictionary<Moods, List<string>>();
                foreach (var mood in MoodEnumValues)
                {
                    Moods.Add(mood, new List<string>());
                    Expressions.Add(mood, new List<string>());
                }
            }
        }
    }
}
