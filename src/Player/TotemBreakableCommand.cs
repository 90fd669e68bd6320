/*
 * Handles totemBreakable by toggling the manual breakable setting of the totem entity named by
 * totemId in the blob.
 */
using Plukit.Base;
using Dornenor.Logic;
using Dornenor.TileStates.Totems;

namespace Dornenor.Player
{
    public sealed class TotemBreakableCommand : IPlayerExtendedCommand
    {
        public string Kind()
        {
            return "totemBreakable";
        }

        public void Invoke(PlayerEntityLogic logic, Entity entity, Blob config, Timestep timestep, EntityUniverseFacade facade)
        {
            EntityId id = (EntityId)config.GetLong("totemId");
            Entity totemEntity;
            if (facade.TryGetEntity(id, out totemEntity))
            {
                if (totemEntity.Logic is TotemTileStateEntityLogic)
                {
                    TotemTileStateEntityLogic totem = (TotemTileStateEntityLogic)totemEntity.Logic;
                    // The new value is the inverse of the current Breakable, so each command flips
                    // it; a missing entity or non-totem logic makes the command do nothing.
                    totem.SetManuallyBreakable(!totem.Breakable);
                }
            }
        }
    }
}
