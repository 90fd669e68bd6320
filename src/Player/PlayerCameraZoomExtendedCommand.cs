/*
 * Handles the "zoom" command by reading a "delta" double from the command blob and stepping the
 * player's camera shoulder factor by a tenth of it.
 */
using Plukit.Base;
using Dornenor.Logic;

namespace Dornenor.Player
{
    public sealed class PlayerCameraZoomExtendedCommand : IPlayerExtendedCommand
    {
        public string Kind()
        {
            return "zoom";
        }

        public void Invoke(PlayerEntityLogic logic, Entity entity, Blob config, Timestep timestep, EntityUniverseFacade facade)
        {
            var delta = config.GetDouble("delta");
            logic.CameraParameters.ApplyShoulderFactorFactor((float)delta);
        }
    }
}
