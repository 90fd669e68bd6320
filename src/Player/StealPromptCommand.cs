/*
 * Handles stealPrompt, the player's answer to a prompt about taking from the lootable entity named
 * by lootableId in the blob.
 */
using Plukit.Base;
using Dornenor.Logic;
using Dornenor.TileStates;

namespace Dornenor.Player
{
    public sealed class StealPromptCommand : IPlayerExtendedCommand
    {
        public string Kind()
        {
            return "stealPrompt";
        }

        public void Invoke(PlayerEntityLogic logic, Entity entity, Blob config, Timestep timestep, EntityUniverseFacade facade)
        {
            var entityId = (EntityId)config.GetLong("lootableId");
            var stealChoice = config.GetBool("choice");

            // A refusal ends the command; on acceptance the entity must still exist and have
            // lootable tile-state logic, otherwise nothing happens, and TakeFrom receives the
            // acting player entity.
            if (!stealChoice) return;
            Entity lootableEntity;
            if (facade.TryGetEntity(entityId, out lootableEntity))
            {
                if (lootableEntity.Logic is LootableTileStateEntityLogic)
                {
                    var lootableLogic = lootableEntity.Logic as LootableTileStateEntityLogic;
                    lootableLogic.TakeFrom(entity, facade);
                }
            }
        }
    }
}
