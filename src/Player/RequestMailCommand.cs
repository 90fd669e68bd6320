/*
 * Player command that fetches the player's mail, starting at the config's "offset", into the
 * logic's Mail and then increments the mail revision.
 */
using Plukit.Base;
using Dornenor.Logic;

namespace Dornenor.Player
{
    public sealed class RequestMailCommand : IPlayerExtendedCommand
    {
        public static string KindCode = "requestMail";

        public string Kind()
        {
            return KindCode;
        }

        public void Invoke(PlayerEntityLogic logic, Entity entity, Blob config, Timestep timestep, EntityUniverseFacade facade)
        {
            var offset = (int)config.GetLong("offset");
            facade.FetchMail(logic.Uid(), logic.Mail, offset);
            logic.IncrementMailRevision();
        }
    }
}
