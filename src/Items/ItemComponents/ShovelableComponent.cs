/*
 * Describes things dug with the shovel. The internal "shovelable" builder creates a
 * ShovelableComponent, which reads a strength from config. Through IToolable it reports that
 * strength, the fixed shovel tool code and the dig verb key.
 */
using System;
using Plukit.Base;
using Dornenor.Core;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;

namespace Dornenor.Items.ItemComponents
{
    public sealed class ShovelableComponent : IToolable, IDisposable
    {
        public const string RequiredToolCode = "dornenor.item.tool.Shovel";

        private readonly int _strengthRequired;

        public ShovelableComponent(Blob config)
        {
            // Defaults to Constants.DefaultToolStrength when "strength" is absent; the blob's long
            // is cast to int.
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
            return "dornenor.notifications.WrongTool.Verb.Dig";
        }

        public int StrengthRequired()
        {
            return _strengthRequired;
        }
    }

    [Obfuscation(Exclude = true)]
    internal sealed class ShovelableComponentBuilder : IComponentBuilder
    {
        public string Kind()
        {
            return "shovelable";
        }

        [SuppressMessage("ReSharper", "SuggestBaseTypeForParameter")]
        public object Instance(Blob config)
        {
            return new ShovelableComponent(config);
        }
    }
}
