/*
 * Player command telling the player logic that the typewriter text for an NPC has finished; the
 * NPC comes from the config's "npc" long, cast to EntityId.
 */
using Plukit.Base;
using Dornenor.Logic;

namespace Dornenor.Player
{
    public sealed class NotifyTypewriterCompleteCommand : IPlayerExtendedCommand
    {
        public static string KindCode
        {
            get
            {
                return "notifyTypewriterComplete";
            }
        }

        public string Kind()
        {
            return KindCode;
        }

        public void Invoke(PlayerEntityLogic logic, Entity entity, Blob config, Timestep timestep, EntityUniverseFacade facade)
        {
            var uid = config.GetLong("npc");
            logic.NotifyTypeWriterFinished((EntityId)uid);
        }
    }
}
