/*
 * Plays a ground-search emote loop for up to 10,000,000 steps, polling every 500 steps. A
 * conversation request ends it after the end emote. An interaction plays the end emote, then stops
 * the villager and starts PlayerDialogueScript. On timeout, the villager plays the end emote and
 * is sent on to WanderScript.
 */
using System.Collections.Generic;
using Plukit.Base;
using Dornenor.Items;
using Dornenor.Logic;

namespace Dornenor.Behavior.Scripts {
    public class SearchGroundScript : IScript {
        public static SearchGroundScript Instance = new SearchGroundScript();

        public string Code() {
            return "dornenor.script.SearchGroundScript";
        }

        public IEnumerable<Timestep> Start(Villager villager) {
            yield return villager.Step + villager.Emote("dornenor.emote.Search.begin");

            Timestep timeout = villager.Step + 10 * 1000000L;
            // Default Timestep so the loop emote plays on the first poll.
            Timestep nextEmote = new Timestep();

            while (timeout > villager.Step) {
                if (villager.PollConversationRequest()) {
                    yield return villager.Step + villager.Emote("dornenor.emote.Search.end");
                    villager.EquipItem(Item.NullItem);
                    yield break;
                }

                EntityId id;
                if (villager.PeekWasInteracted(out id)) {
                    yield return villager.Step + villager.Emote("dornenor.emote.Search.end");
                    villager.Stop();
                    villager.StartScript(PlayerDialogueScript.Instance);
                    yield break;
                }

                if (villager.Step > nextEmote) {
                    // The next emote is due once the length returned by this one has passed.
                    nextEmote = villager.Step + villager.Emote("dornenor.emote.Search.loop");
                }

                yield return villager.Step + 500L;
            }

            yield return villager.Step + villager.Emote("dornenor.emote.Search.end");
            villager.Stop();
            villager.StartScript(WanderScript.Instance);
        }
    }
}
