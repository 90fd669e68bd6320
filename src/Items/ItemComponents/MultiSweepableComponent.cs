/*
 * Marks items swept in bulk by the broom. The "multiSweepable" builder creates a component that
 * reads nothing from config. Every instance returns the broom tool code, the sweep verb key and
 * the default strength.
 */
using System.Diagnostics.CodeAnalysis;
using Plukit.Base;
using Dornenor.Core;

namespace Dornenor.Items.ItemComponents
{
    public sealed class MultiSweepableComponent : IToolable
    {
        [SuppressMessage("ReSharper", "UnusedParameter.Local")]
        public MultiSweepableComponent(Blob config)
        {
        }

        public string ToolCode()
        {
            return "dornenor.item.tool.Broom";
        }

        public string VerbTranslationCode()
        {
            return "dornenor.notifications.WrongTool.Verb.Sweep";
        }

        public int StrengthRequired()
        {
            return Constants.DefaultToolStrength;
        }
    }

    public sealed class MultiSweepableComponentBuilder : IComponentBuilder
    {
        public string Kind()
        {
            return "multiSweepable";
        }

        public object Instance(Blob config)
        {
            return new MultiSweepableComponent(config);
        }
    }
}
