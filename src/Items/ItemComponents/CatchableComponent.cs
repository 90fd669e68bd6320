/*
 * Marks an item as catchable with a tool. The "catchable" builder wraps a config blob in a
 * CatchableComponent. That component answers the IToolable queries with a configurable tool code,
 * the fixed catch verb key and the shared default strength.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using Plukit.Base;
using Dornenor.Core;

namespace Dornenor.Items.ItemComponents
{
    public sealed class CatchableComponent : IToolable, IDisposable
    {
        private readonly string _toolCode;

        public CatchableComponent(Blob config)
        {
            // Unlike the fixed tool codes of the other toolable components, this one comes from
            // config ("toolCode") and falls back to the net tool when absent.
            _toolCode = config.GetString("toolCode", "dornenor.item.tool.Net");
        }
        public string ToolCode()
        {
            return _toolCode;
        }

        public string VerbTranslationCode()
        {
            return "dornenor.notifications.WrongTool.Verb.Catch";
        }

        public void Dispose() { }

        public int StrengthRequired()
        {
            return Constants.DefaultToolStrength;
        }
    }

    public sealed class CatchableComponentBuilder : IComponentBuilder
    {
        public string Kind()
        {
            return "catchable";
        }

        public object Instance(Blob config)
        {
            return new CatchableComponent(config);
        }
    }
}
