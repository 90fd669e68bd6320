/*
 * Player command that sets whether this player is requesting a pause from the config's "state"
 * flag; despite the kind name, it sets the state rather than flipping it.
 */
using Plukit.Base;
using Dornenor.Logic;

namespace Dornenor.Player
{
    public sealed class TogglePauseRequestCommand : IPlayerExtendedCommand
    {
        public static string KindCode
        {
            get
            {
                return "togglePauseRequest";
            }
        }

        public string Kind()
        {
            return KindCode;
        }

        public void Invoke(PlayerEntityLogic logic, Entity entity, Blob config, Timestep timestep, EntityUniverseFacade facade)
        {
            var state = config.GetBool("state");
            logic.SetRequestingPause(state);
        }
    }
}
