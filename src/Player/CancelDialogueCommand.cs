/*
 * Handles the cancelDialogue player command; it reads nothing from the command blob and only asks
 * the player logic to cancel the current dialogue.
 */
using Plukit.Base;
using Dornenor.Logic;

namespace Dornenor.Player
{
    public sealed class CancelDialogueCommand : IPlayerExtendedCommand
    {
        public static string KindCode { get { return "cancelDialogue"; } }

        public string Kind()
        {
            return KindCode;
        }

        public void Invoke(PlayerEntityLogic logic, Entity entity, Blob config, Timestep timestep, EntityUniverseFacade facade)
        {
            logic.RequestDialogueCancel();
        }
    }
}
