/*
 * Player command that claims the items attached to one mail, chosen by the config's "mail" and
 * "offset" longs narrowed to int, for the player's uid, then increments the player's mail
 * revision.
 */
using Plukit.Base;
using Dornenor.Logic;

namespace Dornenor.Player
{
    public sealed class ClaimMailItemsCommand : IPlayerExtendedCommand
    {
        public static string KindCode = "claimMailItems";


        public string Kind()
        {
            return KindCode;
        }

        public void Invoke(PlayerEntityLogic logic, Entity entity, Blob config, Timestep timestep, EntityUniverseFacade facade)
        {
            var offset = (int)config.GetLong("offset");
            var mail = (int)config.GetLong("mail");
            facade.ClaimMailItems(logic.Uid(), mail, offset);
            logic.IncrementMailRevision();
        }
    }
}
