/*
 * Handles changeShoulderHeight by passing the blob's "value" to the player's camera parameters as
 * the new shoulder height.
 */
using Plukit.Base;
using Dornenor.Logic;

namespace Dornenor.Player
{
    public sealed class ChangeShoulderHeightCommand : IPlayerExtendedCommand
    {
        public static string KindCode { get { return "changeShoulderHeight"; } }

        public string Kind()
        {
            return KindCode;
        }

        public void Invoke(PlayerEntityLogic logic, Entity entity, Blob config, Timestep timestep, EntityUniverseFacade facade)
        {
            // A blob without "value" leaves the camera unchanged; the stored double is narrowed to
            // float before it is applied.
            if (config.Contains("value"))
            {
                var shoulderHeight = config.GetDouble("value");
                logic.CameraParameters.ApplyShoulderHeight((float)shoulderHeight);
            }
        }
    }
}
