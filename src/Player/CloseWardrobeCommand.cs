/*
 * Player command that ends the wardrobe view: only while the player's current action is the
 * open-wardrobe entity action does it set the "wardrobeDone" cookie to true; otherwise it does
 * nothing.
 */
using Dornenor.Logic;
using Plukit.Base;
using Dornenor.EntityActions;

namespace Dornenor.Player
{
    class CloseWardrobeCommand : IPlayerExtendedCommand
    {
        public string Kind()
        {
            return KindCode;
        }

        public static string KindCode
        {
            get
            {
                return "closeWardrobe";
            }
        }

        public void Invoke(PlayerEntityLogic logic, Entity entity, Blob config, Timestep timestep, EntityUniverseFacade facade)
        {
            if (logic.GetActionCode() == OpenWardrobeEntityAction.KindCode())
            {
                logic.SetActionCookie("wardrobeDone", true);
            }
        }
    }
}
