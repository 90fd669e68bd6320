/*
 * Handles changeShoulderOffset by passing the blob's "value" to the player's camera parameters as
 * the new shoulder offset.
 */
using Plukit.Base;
using Dornenor.Logic;

namespace Dornenor.Player
{
    public sealed class ChangeShoulderOffsetCommand : IPlayerExtendedCommand
    {
        public static string KindCode { get { return "changeShoulderOffset"; } }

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
                var shoulderOffset = config.GetDouble("value");
                logic.CameraParameters.ApplyShoulderOffset((float)shoulderOffset);
            }
        }
    }
}
