/*
 * Handles makeMailItem, which only marks the mail at the given index and offset as read for this
 * player through the facade.
 */
using Plukit.Base;
using Dornenor.Logic;

namespace Dornenor.Player
{
    public sealed class MakeMailItemCommand : IPlayerExtendedCommand
    {
        public static string KindCode = "makeMailItem";

        public string Kind()
        {
            return KindCode;
        }

        public void Invoke(PlayerEntityLogic logic, Entity entity, Blob config, Timestep timestep, EntityUniverseFacade facade)
        {
            var offset = (int)config.GetLong("offset");
            var mail = (int)config.GetLong("mail");
            // Unlike the claim and delete commands, this one does not increment the mail revision.
            facade.MarkMailRead(logic.Uid(), mail, offset);
        }
    }
}
