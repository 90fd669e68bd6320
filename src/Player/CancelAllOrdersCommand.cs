/*
 * Player command that asks the universe facade to cancel every order belonging to the issuing
 * entity; the config is ignored.
 */
using Plukit.Base;
using Dornenor.Logic;

namespace Dornenor.Player
{
    public sealed class CancelAllOrdersCommand : IPlayerExtendedCommand
    {
        public string Kind()
        {
            return "cancelAllOrders";
        }

        public void Invoke(PlayerEntityLogic logic, Entity entity, Blob config, Timestep timestep, EntityUniverseFacade facade)
        {
            facade.CancelAllOrders(entity);
        }
    }
}
