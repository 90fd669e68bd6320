/*
 * Holds scythe interaction settings. The "scytheable" builder creates a ScytheableComponent that
 * reads the mixed-seed and coloured-petal spawning options and a required strength. The strength
 * also picks which verb key the wrong-tool notification uses.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using Plukit.Base;
using Dornenor.Core;

namespace Dornenor.Items.ItemComponents
{
    public sealed class ScytheableComponent : IToolable, IDisposable
    {
        public const string RequiredToolCode = "dornenor.item.tool.Scythe";

        private readonly bool _spawnsMixedSeeds;
        private readonly string _spawnsColoredPetals;
        private readonly int _strengthRequired;

        public ScytheableComponent(Blob config)
        {
            this._spawnsMixedSeeds = config.GetBool("spawnsMixedSeeds", false);
            // An empty string when absent, meaning no coloured-petal treasure.
            this._spawnsColoredPetals = config.GetString("spawnsColoredPetals", "");
            // Read from "strengthRequired" rather than "strength", and defaults to 0 instead of
            // Constants.DefaultToolStrength.
            _strengthRequired = (int)config.GetLong("strengthRequired", 0);
        }

        public void Dispose()
        {
        }

        public bool SpawnsMixedSeeds()
        {
            return this._spawnsMixedSeeds;
        }

        public string SpawnsColoredPetalsTreasure()
        {
            return this._spawnsColoredPetals;
        }

        public string ToolCode()
        {
            return RequiredToolCode;
        }

        public int StrengthRequired()
        {
            return _strengthRequired;
        }

        public string VerbTranslationCode()
        {
            // Any positive strength switches the verb to Remove. For example, strengthRequired 2
            // gives the Remove key, while the default 0 gives Cut.
            return StrengthRequired() > 0 ? "dornenor.notifications.WrongTool.Verb.Remove" : "dornenor.notifications.WrongTool.Verb.Cut";
        }
    }

    [Obfuscation(Exclude = true)]
    public sealed class ScytheableComponentBuilder : IComponentBuilder
    {
        public string Kind()
        {
            return KindCode();
        }

        public static string KindCode()
        {
            return "scytheable";
        }

        [SuppressMessage("ReSharper", "SuggestBaseTypeForParameter")]
        public object Instance(Blob config)
        {
            return new ScytheableComponent(config);
        }
    }
}
