/*
 * Player command that ends the totem requirements view: only while the current action is the
 * examine-totem entity action does it set the "totemDone" cookie to true; any other action leaves
 * everything unchanged.
 */
using Plukit.Base;
using Dornenor.Logic;
using Dornenor.EntityActions;

namespace Dornenor.Player
{
    class CloseTotemRequirementsCommand : IPlayerExtendedCommand
    {
        public string Kind()
        {
            return KindCode;
        }

        public static string KindCode
        {
            get
            {
                return "closeTotemRequirements";
            }
        }

        public void Invoke(PlayerEntityLogic logic, Entity entity, Blob config, Timestep timestep, EntityUniverseFacade facade)
        {
            if (logic.GetActionCode() == ExamineTotemEntityAction.KindCode())
            {
                logic.SetActionCookie("totemDone", true);
            }
        }
    }
}
