/*
 * Keeps the villager playing its active quest's emote and checks every 500 steps whether to leave.
 * It ends early when the quest is cleared or a conversation is requested. It hands off to
 * PlayerDialogueScript when the villager has been interacted with.
 */
using System.Collections.Generic;
using Plukit.Base;
using Dornenor.Core;
using Dornenor.Logic;

namespace Dornenor.Behavior.Scripts {
    public class QuestEmoteScript : IScript {
        public static QuestEmoteScript Instance = new QuestEmoteScript();

        public string Code() {
            return "dornenor.script.QuestEmote";
        }

        public IEnumerable<Timestep> Start(Villager villager) {
            var length = villager.ActiveQuest.PlayQuestEmote(villager);
            var nextEmote = villager.Step + length;
            // The timeout is twice the first emote's length. For example, a length of 4000 sets
            // the next emote at +4000 and the timeout at +8000, so the emote is replayed about
            // once before the loop ends.
            var timeout = villager.Step + length * 2;

            while (timeout > villager.Step) {
                if (villager.ActiveQuest == null) {
                    yield break;
                }
                if (villager.PollConversationRequest()) {
                    yield break;
                }

                EntityId id;
                if (villager.PeekWasInteracted(out id)) {
                    villager.Stop();
                    villager.StartScript(PlayerDialogueScript.Instance);
                    yield break;
                }

                // The emote is replayed only once its previous length has passed, using the length
                // returned by the new call.
                if (nextEmote < villager.Step) {
                    nextEmote = villager.Step + villager.ActiveQuest.PlayQuestEmote(villager);
                }

                yield return villager.Step + 500L;
            }
        }
    }
}
