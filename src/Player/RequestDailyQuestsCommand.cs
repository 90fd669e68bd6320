/*
 * Player command with no parameters that asks the player's journal for the daily quests through
 * RequestDailies.
 */
using Plukit.Base;
using Dornenor.Logic;

namespace Dornenor.Player
{

    public sealed class RequestDailyQuestsCommand : IPlayerExtendedCommand
    {
        public static string KindCode = "requestDailyQuests";

        public string Kind()
        {
            return KindCode;
        }

        public void Invoke(PlayerEntityLogic logic, Entity entity, Blob config, Timestep timestep, EntityUniverseFacade facade)
        {
            logic.Journal.RequestDailies();
        }
    }
}
