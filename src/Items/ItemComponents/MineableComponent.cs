/*
 * Holds mining settings. The "mineable" builder passes the config blob to MineableComponent, which
 * reads an optional treasure drop and a strength once. Through IToolable it reports them along
 * with the fixed pickaxe tool code and the default verb key.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using Plukit.Base;
using Dornenor.Core;

namespace Dornenor.Items.ItemComponents
{
    public sealed class MineableComponent : IToolable, IDisposable
    {
        public const string RequiredToolCode = "dornenor.item.tool.Pickaxe";

        private readonly string _treasureDrop;
        private readonly int _strengthRequired;

        public MineableComponent(Blob config)
        {
            // An absent "treasure" key gives an empty string, meaning no treasure drop.
            this._treasureDrop = config.GetString("treasure", "");
            // Defaults to Constants.DefaultToolStrength; cast from the blob's long to int.
            this._strengthRequired = (int)config.GetLong("strength", Constants.DefaultToolStrength);
        }

        public string TreasureDrop()
        {
            return this._treasureDrop;
        }

        public string ToolCode()
        {
            return RequiredToolCode;
        }

        public string VerbTranslationCode()
        {
            return Constants.DefaultToolVerbTranslationCode;
        }

        public void Dispose()
        {
        }

        public int StrengthRequired()
        {
            return _strengthRequired;
        }
    }

    [Obfuscation(Exclude = true)]
    public sealed class MineableComponentBuilder : IComponentBuilder
    {
        public string Kind()
        {
            return KindCode();
        }

        public static string KindCode()
        {
            return "mineable";
        }

        public object Instance(Blob config)
        {
            return new MineableComponent(config);
        }
    }
}
