/*
 * Reads an apiary helper's role from config. It parses the "type" string into HelperType, ignoring
 * case. Only the Collector role goes on to read an item and a treasure name. A collector with
 * neither name logs an exception, but construction still finishes. ApiaryHelperComponentBuilder
 * exposes this under the "apiaryHelper" kind.
 */
using Plukit.Base;
using Dornenor.Core;
using System;

namespace Dornenor.Gatherables
{
    public class ApiaryHelperComponent
    {
        public HelperType Type { get; private set; }
        public string CollectedItem { get; private set; }
        public string CollectedTreasure { get; private set; }

        public enum HelperType 
        {
            Worker,
            Queen,
            Smoker,
            Collector,
        }

        public ApiaryHelperComponent(Blob config)
        {
            // Enum.Parse with ignoreCase true accepts "queen" or "QUEEN" alike. It throws when the
            // string matches no member, so an unknown type aborts construction.
            Type = (HelperType)Enum.Parse(typeof(HelperType), config.GetString("type"), true); 

            // Roles other than Collector return here, so CollectedItem and CollectedTreasure stay
            // null for them.
            if (Type != HelperType.Collector) return;

            CollectedItem = config.GetString("collectedItem", "");
            CollectedTreasure = config.GetString("collectedTreasure", "");
            
            // Both names default to "", so this catches a collector that has neither. The error is
            // only logged, and the component is still created.
            if (string.IsNullOrEmpty(CollectedItem) && string.IsNullOrEmpty(CollectedTreasure))
                Logger.LogException(new System.Exception("At least one collectedItem or collectedTreasure must exist for apiaryHelper component"));
        }
    }

    public class ApiaryHelperComponentBuilder : IComponentBuilder
    {
        public string Kind()
        {
            return KindCode();
        }

        public static string KindCode()
        {
            return "apiaryHelper";
        }

        public object Instance(Blob config)
        {
            return new ApiaryHelperComponent(config);
        }
    }
}
