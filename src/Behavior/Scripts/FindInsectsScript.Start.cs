using System.Collections.Generic;
using Plukit.Base;
using Dornenor.Core;
using Dornenor.Items;
using Dornenor.Logic;

namespace Dornenor.Behavior.Scripts {
    public partial class FindInsectsScript {
        /// <summary>
        /// Searches the ground for insects for 3 to 6 million steps, then swings the bug net at
        /// what it found (SwingNetScript, which wanders on afterwards). A conversation request or a
        /// player's click ends the search early, as in SearchGroundScript.
        /// </summary>
        public IEnumerable<Timestep> Start(Villager villager) {
            yield return villager.Step + villager.Emote("dornenor.emote.Search.begin");

            Timestep timeout = villager.Step + GameContext.RandomSource.Next(3, 7) * 1000000L;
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
                    nextEmote = villager.Step + villager.Emote("dornenor.emote.Search.loop");
                }

                yield return villager.Step + 500L;
            }

            yield return villager.Step + villager.Emote("dornenor.emote.Search.end");
            villager.Stop();
            villager.StartScript(SwingNetScript.Instance);
        }
    }
}
