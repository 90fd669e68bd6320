/*
 * Waits in 1000-unit Timestep increments while ConversationMaster is set and, unlike
 * ConversationPartnerScript, ignores player interactions. Once the master is cleared, it cancels
 * the NPC conversation on this villager.
 */
using System.Collections.Generic;
using Plukit.Base;

namespace Dornenor.Behavior.Scripts {
    public class ConversationPartnerWithNoDialogueScript : IScript {
        public static ConversationPartnerWithNoDialogueScript Instance = new ConversationPartnerWithNoDialogueScript();
        public string Code() {
            return "dornenor.script.ConversationPartnerWithNoDialogueScript";
        }

        public IEnumerable<Timestep> Start(Villager villager) {
            while (villager.ConversationMaster != null) {
                yield return villager.Step + 1000L;
            }

            villager.CancelNPCConversation();
        }

    }
}
