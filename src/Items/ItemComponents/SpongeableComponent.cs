/*
 * Marks things a sponge can soak up. The internal "spongeable" builder creates a
 * SpongeableComponent that reads nothing from its blob. It answers IToolable with the sponge item
 * code, the soak verb key and the default strength.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using Plukit.Base;
using Dornenor.Core;

namespace Dornenor.Items.ItemComponents
{
    [Obfuscation(Exclude = true)]
    internal sealed class SpongeableComponentBuilder : IComponentBuilder
    {
        public string Kind()
        {
            return "spongeable";
        }

        public object Instance(Blob config)
        {
            return new SpongeableComponent(config);
        }
    }

    public sealed class SpongeableComponent : IToolable, IDisposable
    {
        [SuppressMessage("ReSharper", "UnusedParameter.Local")]
        public SpongeableComponent(Blob config)
        {
        }

        public string ToolCode()
        {
            // The required tool is the sponge item itself, so this code has no ".tool." segment,
            // unlike the other tool codes here.
            return "dornenor.item.Sponge";
        }

        public string VerbTranslationCode()
        {
            return "dornenor.notifications.WrongTool.Verb.Soak";
        }

        public int StrengthRequired()
        {
            return Constants.DefaultToolStrength;
        }

        public void Dispose()
        {
        }
    }
}
