/*
 * Marks items worked with the hammer tool. The internal "hammerable" builder creates a
 * HammerableComponent that reads only a strength from config. For the other IToolable queries it
 * returns the fixed hammer tool code and the shared default verb key.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using Plukit.Base;
using Dornenor.Core;

namespace Dornenor.Items.ItemComponents
{
    public sealed class HammerableComponent : IToolable, IDisposable
    {
        public const string RequiredToolCode = "dornenor.item.tool.Hammer";
        private readonly int _strengthRequired;

        public HammerableComponent(Blob config)
        {
            // Falls back to Constants.DefaultToolStrength when "strength" is absent; the blob's
            // long is cast to int.
            _strengthRequired = (int)config.GetLong("strength", Constants.DefaultToolStrength);
        }

        public void Dispose()
        {
        }

        public string ToolCode()
        {
            return RequiredToolCode;
        }

        public string VerbTranslationCode()
        {
            return Constants.DefaultToolVerbTranslationCode;
        }

        public int StrengthRequired()
        {
            return _strengthRequired;
        }
    }

    [Obfuscation(Exclude = true)]
    internal sealed class HammerableComponentBuilder : IComponentBuilder
    {
        public string Kind()
        {
            return "hammerable";
        }

        [SuppressMessage("ReSharper", "SuggestBaseTypeForParameter")]
        public object Instance(Blob config)
        {
            return new HammerableComponent(config);
        }
    }
}
