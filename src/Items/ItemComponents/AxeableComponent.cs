/*
 * Holds the settings for things chopped with the axe tool. The builder registered under kind
 * "axeable" turns a config blob into an AxeableComponent. That component reads a treasure code and
 * a strength once, at construction. It then reports them, along with the fixed axe tool code and
 * the chop verb key, through the IToolable methods.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using Plukit.Base;
using Dornenor.Core;

namespace Dornenor.Items.ItemComponents
{
    public sealed class AxeableComponent : IToolable, IDisposable
    {
        public const string RequiredToolCode = "dornenor.item.tool.Axe";
        private string _treasureDrop;
        private readonly int _strengthRequired;

        public AxeableComponent(Blob config)
        {
            // A missing "treasure" key gives an empty string, so TreasureDrop returns "" rather
            // than null when no drop is configured.
            this._treasureDrop = config.GetString("treasure", "");
            // Falls back to Constants.DefaultToolStrength when "strength" is absent. The blob's
            // long is narrowed to int by an explicit cast.
            this._strengthRequired = (int)config.GetLong("strength", Constants.DefaultToolStrength);
        }

        public void Dispose()
        {
        }

        public string ToolCode()
        {
            return RequiredToolCode;
        }

        public string TreasureDrop()
        {
            return this._treasureDrop;
        }

        public string VerbTranslationCode()
        {
            return "dornenor.notifications.WrongTool.Verb.Chop";
        }

        public int StrengthRequired()
        {
            return _strengthRequired;
        }
    }

    [Obfuscation(Exclude = true)]
    public sealed class AxeableComponentBuilder : IComponentBuilder
    {
        public string Kind()
        {
            return KindCode();
        }

        public static string KindCode()
        {
            return "axeable";
        }

        [SuppressMessage("ReSharper", "SuggestBaseTypeForParameter")]
        public object Instance(Blob config)
        {
            return new AxeableComponent(config);
        }
    }
}
