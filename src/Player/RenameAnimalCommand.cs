/*
 * Player command that renames a farm animal, found by the config's "id" long, to the config's
 * "name". It does nothing if the entity is missing, is not a farm animal or already has that name;
 * otherwise one renamer tool is taken from the inventory, except in creative mode.
 */
using Plukit.Base;
using Dornenor.Logic;

namespace Dornenor.Player
{
    public sealed class RenameAnimalCommand : IPlayerExtendedCommand
    {
        public string Kind()
        {
            return "renameAnimal";
        }

        public void Invoke(PlayerEntityLogic logic, Entity entity, Blob config, Timestep timestep, EntityUniverseFacade facade)
        {
            var name = config.GetString("name");
            var animalId = (EntityId)config.GetLong("id");
            Entity found;
            if (facade.TryGetEntity(animalId, out found) && found.FarmAnimalEntityLogic != null)
            {
                if (found.FarmAnimalEntityLogic.Specification.Name == name) return;
                found.FarmAnimalEntityLogic.Rename(name, facade);
                if(!logic.CreativeModeEnabled()) { entity.Inventory.RemoveItemWithCode("dornenor.item.tool.Renamer", 1, ""); }
            }
        }
    }
}
