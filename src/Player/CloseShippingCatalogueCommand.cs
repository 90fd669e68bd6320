/*
 * Player command that ends the shipping catalogue view: only while the current action is the
 * open-catalogue entity action does it set the "shippingCatalogueDone" cookie to true; otherwise
 * it does nothing.
 */
using Plukit.Base;
using Dornenor.Logic;
using Dornenor.EntityActions;

namespace Dornenor.Player
{
    class CloseShippingCatalogueCommand : IPlayerExtendedCommand
    {
        public string Kind()
        {
            return KindCode;
        }

        public static string KindCode
        {
            get
            {
                return "closeShippingCatalogue";
            }
        }

        public void Invoke(PlayerEntityLogic logic, Entity entity, Blob config, Timestep timestep, EntityUniverseFacade facade)
        {
            if (logic.GetActionCode() == OpenShippingCatalogueEntityAction.KindCode())
            {
                logic.SetActionCookie("shippingCatalogueDone", true);
            }
        }
    }
}
