/*
 * Handles exitSleep by cancelling the player's sleep actions through the player logic; nothing is
 * read from the command blob, the entity or the facade.
 */
using Plukit.Base;
using Dornenor.Logic;

namespace Dornenor.Player
{
    public sealed class ExitSleepCommand : IPlayerExtendedCommand
    {
        public static string KindCode { get { return "exitSleep"; } }

        public string Kind()
        {
            return KindCode;
        }

        public void Invoke(PlayerEntityLogic logic, Entity entity, Blob config, Timestep timestep, EntityUniverseFacade facade)
        {
            logic.CancelSleepActions();
        }
    }
}
