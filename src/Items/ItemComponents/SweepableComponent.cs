/*
 * Marks things swept with the broom. The "sweepable" builder creates a SweepableComponent, which
 * reads an optional treasure drop. It answers IToolable with the broom tool code, the sweep verb
 * key and the default strength, the same tool values MultiSweepableComponent returns.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using Plukit.Base;
using Dornenor.Core;

namespace Dornenor.Items.ItemComponents
{
	public sealed class SweepableComponent : IToolable, IDisposable
    {
        private readonly string _treasureDrop;

        public SweepableComponent(Blob config)
        {
            // An empty string when "treasure" is absent, meaning no drop.
            this._treasureDrop = config.GetString("treasure", "");
        }

        public string TreasureDrop()
        {
            return this._treasureDrop;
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

        public void Dispose()
        {
        }
    }

    public sealed class SweepableComponentBuilder : IComponentBuilder
    {
        public string Kind()
        {
            return "sweepable";
        }

        public object Instance(Blob config)
        {
            return new SweepableComponent(config);
        }
    }
}
