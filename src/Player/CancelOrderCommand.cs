/*
 * Player command that cancels one order: the slot number is read from the config's "slot" long,
 * narrowed to int and passed to the facade with the entity.
 */
using Plukit.Base;
using Dornenor.Logic;

namespace Dornenor.Player
{
    public sealed class CancelOrderCommand : IPlayerExtendedCommand
    {
        public string Kind()
        {
            return "cancelOrder";
        }

        public void Invoke(PlayerEntityLogic logic, Entity entity, Blob config, Timestep timestep, EntityUniverseFacade facade)
        {
            var slot = (int)config.GetLong("slot");
            facade.CancelOrderInSlot(entity, slot);
        }
    }
}
