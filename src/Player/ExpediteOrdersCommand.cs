/*
 * Player command, of kind "expediteOrder", that asks the facade to expedite all of the issuing
 * entity's orders; the config is ignored.
 */
using Plukit.Base;
using Dornenor.Logic;

namespace Dornenor.Player
{
    public sealed class ExpediteOrdersCommand : IPlayerExtendedCommand
    {
        public string Kind()
        {
            return "expediteOrder";
        }

        public void Invoke(PlayerEntityLogic logic, Entity entity, Blob config, Timestep timestep, EntityUniverseFacade facade)
        {
            facade.ExpediteOrders(entity);
        }
    }
}
