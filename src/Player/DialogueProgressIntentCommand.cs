/*
 * Handles dialogueProgressIntent by setting the player's dialogue progress intent to true; the
 * blob is not read, and this command never clears the flag.
 */
using Plukit.Base;
using Dornenor.Logic;

namespace Dornenor.Player
{
    public sealed class DialogueProgressIntentCommand : IPlayerExtendedCommand
    {
        public string Kind()
        {
            return "dialogueProgressIntent";
        }

        public void Invoke(PlayerEntityLogic logic, Entity entity, Blob config, Timestep timestep, EntityUniverseFacade facade)
        {
            logic.SetDialogueProgressIntent(true);
        }
    }
}
