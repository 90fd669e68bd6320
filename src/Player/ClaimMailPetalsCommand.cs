/*
 * Handles claimMailPetals by passing the mail index and offset from the blob, together with the
 * player's uid, to the facade, which claims that mail's petals.
 */
using Plukit.Base;
using Dornenor.Logic;

namespace Dornenor.Player
{
    public sealed class ClaimMailPetalsCommand : IPlayerExtendedCommand
    {
        public static string KindCode = "claimMailPetals";

        public string Kind()
        {
            return KindCode;
        }

        public void Invoke(PlayerEntityLogic logic, Entity entity, Blob config, Timestep timestep, EntityUniverseFacade facade)
        {
            var offset = (int)config.GetLong("offset");
            var mail = (int)config.GetLong("mail");
            facade.ClaimMailPetals(logic.Uid(), mail, offset);
            // The mail revision is incremented after the claim, recording that this player's mail
            // state changed.
            logic.IncrementMailRevision();
        }
    }
}
