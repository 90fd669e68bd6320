/*
 * Describes tiles tilled with the hoe. The internal "hoeable" builder makes a HoeableComponent
 * that reads a strength from config. Through IToolable it reports that strength, the fixed hoe
 * tool code and the till verb key.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using Plukit.Base;
using Dornenor.Core;

namespace Dornenor.Items.ItemComponents
{
    [Obfuscation(Exclude = true)]
    internal sealed class HoeableComponentBuilder : IComponentBuilder
    {
        public string Kind()
        {
            return "hoeable";
        }

        public object Instance(Blob config)
        {
            return new HoeableComponent(config);
        }
    }

    public sealed class HoeableComponent : IToolable, IDisposable
    {
        public const string RequiredToolCode = "dornenor.item.tool.Hoe";
        private readonly int _strengthRequired;

        public HoeableComponent(Blob config)
        {
            // Defaults to Constants.DefaultToolStrength when "strength" is not set; the long is
            // narrowed to int.
            _strengthRequired = (int)config.GetLong("strength", Constants.DefaultToolStrength);
        }

        public string ToolCode()
        {
            return RequiredToolCode;
        }

        public string VerbTranslationCode()
        {
            return "dornenor.notifications.WrongTool.Verb.Till";
        }

        public void Dispose()
        {
        }

        public int StrengthRequired()
        {
            return _strengthRequired;
        }
    }
}
