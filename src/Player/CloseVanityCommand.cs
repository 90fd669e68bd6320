/*
 * Player command that ends the vanity view: only while the player's current action is the
 * open-vanity entity action does it set that action's "vanityDone" cookie to true; otherwise it
 * does nothing.
 */
using Plukit.Base;
using Dornenor.Logic;
using Dornenor.EntityActions;

namespace Dornenor.Player
{
    class CloseVanityCommand : IPlayerExtendedCommand
    {
        public string Kind()
        {
            return KindCode;
        }

        public static string KindCode
        {
            get
            {
                return "closeVanity";
            }
        }

        public void Invoke(PlayerEntityLogic logic, Entity entity, Blob config, Timestep timestep, EntityUniverseFacade facade)
        {
            if (logic.GetActionCode() == OpenVanityEntityAction.KindCode())
            {
                logic.SetActionCookie("vanityDone", true);
            }
        }
    }
}
