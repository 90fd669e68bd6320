/*
 * Player command that passes the config's "value" flag to the player logic's SetNPCsToNotBeStary.
 */
using Plukit.Base;
using Dornenor.Logic;

namespace Dornenor.Player
{
    class StopStaringCommand : IPlayerExtendedCommand
    {
        public static string KindCode = "stopStaring";

        public string Kind()
        {
            return KindCode;
        }
        public void Invoke(PlayerEntityLogic logic, Entity entity, Blob config, Timestep timestep, EntityUniverseFacade facade)
        {
            logic.SetNPCsToNotBeStary(config.GetBool("value"));
        }
    }
}
