/*
 * Player command that forwards the chosen dialogue option, read from the config's "choice" long
 * and narrowed to int, to the player logic's SelectDialogueChoice.
 */
using Plukit.Base;
using Dornenor.Logic;

namespace Dornenor.Player
{
    public class DialogueSelectionCommand : IPlayerExtendedCommand
    {
        public static string KindCode
        {
            get
            {
                return "dialogueSelection";
            }
        }

        public string Kind()
        {
            return KindCode;
        }

        public void Invoke(PlayerEntityLogic logic, Entity entity, Blob config, Timestep timestep, EntityUniverseFacade facade)
        {
            logic.SelectDialogueChoice((int)config.GetLong("choice"));
        }
    }
}
