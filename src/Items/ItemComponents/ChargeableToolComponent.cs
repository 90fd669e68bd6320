/*
 * Reads a chargeable tool's maximum charge and strength from config when the "chargeableTool"
 * builder instantiates it, and rejects an out-of-range charge at load time.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using Plukit.Base;
using Dornenor.Core;

namespace Dornenor.Items.ItemComponents
{
    public sealed class ChargeableToolComponent
    {
        [SuppressMessage("ReSharper", "SuggestBaseTypeForParameter")]
        public ChargeableToolComponent(Blob config)
        {
            this.MaxCharge = (int)config.GetLong("maxCharge", Constants.DefaultMaxToolCharge);

            // The accepted range is 0 through Constants.DefaultMaxToolCharge inclusive. Anything
            // outside it throws, so a bad item definition fails while loading instead of later.
            if (this.MaxCharge < 0 || this.MaxCharge > Constants.DefaultMaxToolCharge)
            {
                throw new Exception("MaxCharge was not in an acceptable range. Maxcharge must be between 1 and " + Constants.DefaultMaxToolCharge);
            }

            // Strength is only read after the charge check passes.
            this.Strength = (int)config.GetLong("strength", Constants.DefaultToolStrength);
        }

        /// <summary>
        /// Public writable fields, set once in the constructor.
        /// </summary>
        public int MaxCharge;
        public int Strength;
    }

    [Obfuscation(Exclude = true)]
    public sealed class ChargeableToolComponentBuilder : IComponentBuilder
    {
        public string Kind()
        {
            return KindCode();
        }

        public static string KindCode()
        {
            return "chargeableTool";
        }

        public object Instance(Blob config)
        {
            return new ChargeableToolComponent(config);
        }
    }
}
