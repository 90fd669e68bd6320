/*
 * Player command that ends the mailbox view: only while the player's current action is the
 * check-mail entity action does it set that action's "checkMailDone" cookie to true; otherwise it
 * does nothing.
 */
using Plukit.Base;
using Dornenor.Logic;
using Dornenor.EntityActions;

namespace Dornenor.Player
{
    class CloseMailboxCommand : IPlayerExtendedCommand
    {
        public string Kind()
        {
            return KindCode;
        }

        public static string KindCode
        {
            get
            {
                return "closeMailbox";
            }
        }

        public void Invoke(PlayerEntityLogic logic, Entity entity, Blob config, Timestep timestep, EntityUniverseFacade facade)
        {
            if (logic.GetActionCode() == CheckMailEntityAction.KindCode())
            {
                logic.SetActionCookie("checkMailDone", true);
            }
        }
    }
}
