using Plukit.Base;
using Dornenor.Core;

namespace Dornenor.Gatherables
{
    /// <summary>
    /// Reads a dispenser's type, interact action, effect and spawn offset from config. A missing
    /// dispenser type is logged and construction goes on. Effect defaults to "", the interact
    /// action defaults to the FillPotWater action, and the offset defaults to the zero vector.
    /// DispenserComponentBuilder exposes this under the "dispenser" kind.
    /// </summary>
    public class DispenserComponent
    {
        public string DispenserType { get; private set; }
        public string InteractAction { get; private set; }
        public string Effect { get; private set; }
        public Vector3D Offset { get; private set; }

        public DispenserComponent(Blob config)
        {
            this.DispenserType = config.GetString("dispenserType");
            // Both null and empty count as missing. Construction continues with that value, so
            // DispenserType can be null or empty afterwards.
            if (string.IsNullOrEmpty(this.DispenserType))
                Logger.LogException(new System.Exception("Missing dispenserType value from dispenser component"));
            Effect = config.GetString("effect", "");
            InteractAction = config.GetString("interactAction", "dornenor.entityAction.FillPotWater");
            // The offset blob is read only when the key exists. Otherwise the offset is the zero
            // vector.
            if (config.Contains("offset"))
            {
                Offset = config.FetchBlob("offset").GetVector3D();
            } else
            {
                Offset = new Vector3D(0, 0, 0);
            }
        }
    }

    public class DispenserComponentBuilder : IComponentBuilder
    {
        public string Kind()
        {
            return KindCode();
        }

        public static string KindCode()
        {
            return "dispenser";
        }

        public object Instance(Blob config)
        {
            return new DispenserComponent(config);
        }
    }
}
