/*
 * Repeats the kick-stone emote until 2000000 Timestep units have passed; each yield lasts one
 * emote, so the timeout is only checked between emotes. A conversation request simply ends the
 * script, while a player interaction stops the villager and switches to PlayerDialogueScript.
 */
using System.Collections.Generic;
using Plukit.Base;
using Dornenor.Logic;

namespace Dornenor.Behavior.Scripts {
    public class KickStoneScript : IScript {
        public static KickStoneScript Instance = new KickStoneScript();

        public string Code() {
            return "dornenor.script.KickStone";
        }

        public IEnumerable<Timestep> Start(Villager villager) {
            Timestep timeout = villager.Step + 2000000L;

            while (timeout > villager.Step) {
                if (villager.PollConversationRequest()) {
                    yield break;
                }

                EntityId id;
                if (villager.PeekWasInteracted(out id)) {
                    villager.Stop();
                    villager.StartScript(PlayerDialogueScript.Instance);
                    yield break;
                }

                yield return villager.Step + villager.Emote("dornenor.emote.KickStone");
            }
        }
    }
}
