/*
 * Player command that makes the inventory slot given by the config's "slot" long the active one,
 * but only while the entity's logic allows changing the active item; otherwise the request is
 * dropped.
 */
using Plukit.Base;
using Dornenor.Core;
using Dornenor.Items;
using Dornenor.Logic;

namespace Dornenor.Player
{
    public sealed class InventoryActivateIndex : IPlayerExtendedCommand
    {
        public string Kind()
        {
            return "activateIndex";
        }

        public void Invoke(PlayerEntityLogic logic, Entity entity, Blob config, Timestep timestep, EntityUniverseFacade facade)
        {
            var index = (int)config.GetLong("slot");
            if (entity.Logic.CanChangeActiveItem())
            {
                entity.Inventory.SetActiveIndex(index);
            }
        }
    }
}
