/*
 * Reads the item a dispenser helper collects and the dispenser type it works with. Either value
 * missing is logged as an exception, but the component is still created, so either property may be
 * null or empty. DispenserHelperComponentBuilder exposes this under the "dispenserHelper" kind.
 */
using Plukit.Base;
using Dornenor.Core;

namespace Dornenor.Gatherables
{
    public class DispenserHelperComponent
    {
        public string CollectedItem { get; private set; }
        public string DispenserType { get; private set; }

        public DispenserHelperComponent(Blob config)
        {
            this.CollectedItem = config.GetString("collectedItem");
            // The error is only logged, so a helper can exist with no collected item.
            if (string.IsNullOrEmpty(this.CollectedItem))
                Logger.LogException(new System.Exception("Missing collectedItem value from dispenserHelper component"));
            this.DispenserType = config.GetString("dispenserType");
            if (string.IsNullOrEmpty(this.DispenserType))
                Logger.LogException(new System.Exception("Missing dispenser value from dispenserHelper component"));
        }
    }

    public class DispenserHelperComponentBuilder : IComponentBuilder
    {
        public string Kind()
        {
            return KindCode();
        }

        public static string KindCode()
        {
            return "dispenserHelper";
        }

        public object Instance(Blob config)
        {
            return new DispenserHelperComponent(config);
        }
    }
}
