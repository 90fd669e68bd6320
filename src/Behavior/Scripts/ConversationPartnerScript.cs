/*
 * Holds a villager passively in a conversation led by another villager, checking every 1000
 * Timestep units while ConversationMaster is set. A player interaction cancels the NPC
 * conversation and switches to PlayerDialogueScript. Once the master is cleared, the conversation
 * is cancelled on this side too.
 */
using System.Collections.Generic;
using Plukit.Base;
using Dornenor.Logic;

namespace Dornenor.Behavior.Scripts {
    public class ConversationPartnerScript : IScript {
        public static ConversationPartnerScript Instance = new ConversationPartnerScript();
        public string Code() {
            return "dornenor.script.ConversationPartnerScript";
        }

        public IEnumerable<Timestep> Start(Villager villager) {
            while (villager.ConversationMaster != null) {
                EntityId id;
                if (villager.PeekWasInteracted(out id)) {
                    villager.CancelNPCConversation();
                    villager.Stop();
                    villager.StartScript(PlayerDialogueScript.Instance);
                    yield break;
                }

                yield return villager.Step + 1000L;
            }

            villager.CancelNPCConversation();
        }

    }
}
