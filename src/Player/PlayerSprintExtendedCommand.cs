/*
 * Handles the sprint command by calling the player logic's sprint handler; the blob, entity,
 * timestep and facade are not used.
 */
using Plukit.Base;
using Dornenor.Logic;

namespace Dornenor.Player
{
    public sealed class PlayerSprintExtendedCommand : IPlayerExtendedCommand
    {
        public string Kind()
        {
            return "sprint";
        }

        public void Invoke(PlayerEntityLogic logic, Entity entity, Blob extendedActionBlob, Timestep timestep, EntityUniverseFacade facade)
        {
            logic.HandleSprint();
        }
    }
}
