/*
 * Handles playerHasSeenCharGen by calling SetHasSeenCharGen on the player logic; a null player
 * logic is tolerated and then nothing happens.
 */
using Plukit.Base;
using Dornenor.Logic;

namespace Dornenor.Player
{
    public sealed class PlayerHasSeenCharGenCommand : IPlayerExtendedCommand
    {
        public static string KindCode { get { return "playerHasSeenCharGen"; } }

        public string Kind()
        {
            return KindCode;
        }

        public void Invoke(PlayerEntityLogic logic, Entity entity, Blob config, Timestep timestep, EntityUniverseFacade facade)
        {
            if (logic != null) logic.SetHasSeenCharGen();
        }
    }
}
