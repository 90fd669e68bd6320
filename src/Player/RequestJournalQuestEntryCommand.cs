/*
 * Player command that asks the player's journal to show the quest named by the config's "entry"
 * string.
 */
using Plukit.Base;
using Dornenor.Logic;

namespace Dornenor.Player
{
    public sealed class RequestJournalQuestEntryCommand : IPlayerExtendedCommand
    {
        public static string KindCode = "requestJournalQuestEntry";

        public string Kind()
        {
            return KindCode;
        }

        public void Invoke(PlayerEntityLogic logic, Entity entity, Blob config, Timestep timestep, EntityUniverseFacade facade)
        {
            logic.Journal.ShowQuest(config.GetString("entry"));
        }
    }
}
