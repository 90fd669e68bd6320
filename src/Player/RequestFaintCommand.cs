/*
 * Player command that passes the config's "faint" flag to the player logic's RequestFainted; when
 * the key is absent, false is sent.
 */
using Plukit.Base;
using Dornenor.Logic;

namespace Dornenor.Player
{
    public sealed class RequestFaintCommand : IPlayerExtendedCommand
    {
        public static string KindCode
        {
            get
            {
                return "requestFaint";
            }
        }

        public string Kind()
        {
            return KindCode;
        }

        public void Invoke(PlayerEntityLogic logic, Entity entity, Blob config, Timestep timestep, EntityUniverseFacade facade)
        {
            logic.RequestFainted(config.GetBool("faint", false));
        }
    }
}
