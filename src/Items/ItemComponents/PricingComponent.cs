/*
 * Validates and holds an item's shop pricing. The "pricing" builder passes the config blob to
 * PricingComponent, which reads the buy/sell flags, the catalogue flags and the lucky-box flag. It
 * also requires value and sellPrice. Any broken rule throws an Exception from the constructor, so
 * a bad item definition fails at load time instead of producing a half-filled component.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using Plukit.Base;
using Dornenor.Core;

namespace Dornenor.Items.ItemComponents
{
    public sealed class PricingComponent
    {
        public float Value { get; private set; } //How much does an item cost?
        public float SellPrice { get; private set; } //How much does it sell for in shops?
        public bool Buyable { get; private set; }
        public bool Sellable { get; private set; }
        public bool AppearsInCatalogue { get; private set; }
        public bool CatalogueUnlockedFromStart { get; private set; }
        public bool CanBeEarntFromLuckyBox { get; private set; }

        public PricingComponent(Blob config)
        {
            this.Buyable = config.GetBool("buyable", true);
            this.Sellable = config.GetBool("sellable", true);
            this.AppearsInCatalogue = config.GetBool("appearsInCatalogue", true);
            // When not given, this copies AppearsInCatalogue. So the check below only fails if
            // catalogueUnlockedFromStart is explicitly true while appearsInCatalogue is false.
            this.CatalogueUnlockedFromStart = config.GetBool("catalogueUnlockedFromStart", this.AppearsInCatalogue);
            
            if (this.CatalogueUnlockedFromStart && !this.AppearsInCatalogue)
                throw new Exception("Cannot have an item that is Unlocked in catalogue, but does not appear in catalogue");

            // Presence is checked before reading, so the error names the missing field and gives
            // an example.
            if (!config.Contains("value"))
            {
                throw new Exception("Pricing component requires a value field. (example: \"value\": 10.0,)");
            }

            this.Value = (float)config.GetDouble("value");
            if (this.Value < 0.0f)
            {
                throw new Exception("Pricing component value must not be negative");
            }

            if (!config.Contains("sellPrice"))
            {
                throw new Exception("Pricing component requires a sellPrice field. (example: \"sellPrice\": 10.0,)");
            }

            this.SellPrice = (float)config.GetDouble("sellPrice");
            if (this.SellPrice < 0.0f)
            {
                throw new Exception("Pricing component sell price must not be negative");
            }

            // Sell price may exceed value only for items that are not buyable. For example, value
            // 10 with sellPrice 12 throws when buyable is true, but is accepted when buyable is
            // false.
            if (this.Buyable && this.SellPrice > this.Value)
            {
                throw new Exception("Pricing component sell price must be less than or equal to buy price");
            }

            // Read last, after every check has passed; defaults to true.
            CanBeEarntFromLuckyBox = config.GetBool("canBeEarntFromLuckyBox", true);
        }
    }

    [Obfuscation(Exclude = true)]
    public sealed class PricingComponentBuilder : IComponentBuilder
    {
        public string Kind()
        {
            return KindCode();
        }

        public static string KindCode()
        {
            return "pricing";
        }

        [SuppressMessage("ReSharper", "SuggestBaseTypeForParameter")]
        public object Instance(Blob config)
        {
            return new PricingComponent(config);
        }
    }
}
