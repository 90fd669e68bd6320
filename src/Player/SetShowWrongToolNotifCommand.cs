/*
 * Handles setWrongToolNotif by copying the blob's showWrongNotif boolean into the player logic;
 * when the key is missing, the default of true turns these notifications on.
 */
using Plukit.Base;
using Dornenor.Logic;

namespace Dornenor.Player
{
    public class SetShowWrongToolNotifCommand : IPlayerExtendedCommand
    {
        public static string KindCode { get { return "setWrongToolNotif"; } }

        public string Kind()
        {
            return KindCode;
        }

        public void Invoke(PlayerEntityLogic logic, Entity entity, Blob config, Timestep timestep, EntityUniverseFacade facade)
        {
            var showWrongEffect = config.GetBool("showWrongNotif", true);

            logic.SetShowWrongToolNotifs(showWrongEffect);
        }
    }
}
