/*
 * Reads a transformation from an item's configuration: either a removal, or an outfit, a design
 * and a forced flag to apply, plus an optional trigger code. Its builder registers it under the
 * kind appliesTransformation.
 */
using System;
using Plukit.Base;
using Dornenor.Core;

namespace Dornenor.Items.ItemComponents
{
    public sealed class AppliesTransformationComponent : IDisposable
    {
        public string Outfit;
        public string Design;
        public string AllowTransformationTrigger;
        public bool Forced;
        public bool Remove;


        public AppliesTransformationComponent(Blob config)
        {
            Remove = config.GetBool("remove", false);
            AllowTransformationTrigger = config.GetString("allowTransformationTrigger", "");

            // When remove is set, Outfit and Design stay null and Forced stays false; only the
            // trigger is read in both cases. Design falls back to the village male design code
            // when none is given.
            if (!Remove)
            {
                Outfit = config.GetString("outfit");
                Design = config.GetString("design", "dornenor.village.design.VillagerMale");
                Forced = config.GetBool("forced", false);
            }
        }

        public void Dispose()
        {
        }
    }

    [System.Reflection.Obfuscation(Exclude = true)]
    internal sealed class AppliesTransformationComponentBuilder : IComponentBuilder
    {
        public string Kind()
        {
            return "appliesTransformation";
        }

        public object Instance(Blob config)
        {
            return new AppliesTransformationComponent(config);
        }
    }
}
