using System.Collections.Generic;
using Plukit.Base;
using Dornenor.Core;
using Dornenor.Items;
using Dornenor.Logic;

namespace Dornenor.Behavior.Scripts {
    public partial class PlantSeedsScript {
        /// <summary>
        /// Sows a few handfuls of seed (2 to 4 swings of the seed emote), then wanders on. A
        /// conversation request or a player's click stops the sowing, as the other work scripts
        /// do.
        /// </summary>
        public IEnumerable<Timestep> Start(Villager villager) {
            yield return villager.Step + villager.Emote("dornenor.emote.Seed.begin");

            var handfuls = GameContext.RandomSource.Next(2, 5);
            for (var i = 0; i < handfuls; i++) {
                if (villager.PollConversationRequest()) {
                    yield return villager.Step + villager.Emote("dornenor.emote.Seed.end");
                    villager.EquipItem(Item.NullItem);
                    yield break;
                }

                EntityId id;
                if (villager.PeekWasInteracted(out id)) {
                    yield return villager.Step + villager.Emote("dornenor.emote.Seed.end");
                    villager.Stop();
                    villager.StartScript(PlayerDialogueScript.Instance);
                    yield break;
                }

                yield return villager.Step + villager.Emote("dornenor.emote.Seed.charge");
                yield return villager.Step + villager.Emote("dornenor.emote.Seed.swing");
                yield return villager.Step + 500000L;
            }

            yield return villager.Step + villager.Emote("dornenor.emote.Seed.end");
            villager.Stop();
            villager.StartScript(WanderScript.Instance);
        }
    }
}
