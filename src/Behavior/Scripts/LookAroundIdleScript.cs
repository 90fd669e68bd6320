/*
 * Idles a villager for up to 45000000 Timestep units, playing the look-around emote and now and
 * then turning to a random level heading. It checks every 500 units and leaves early on a
 * conversation request, or switches to PlayerDialogueScript on a player interaction.
 */
using System.Collections.Generic;
using Plukit.Base;
using Dornenor.Core;
using Dornenor.Logic;

namespace Dornenor.Behavior.Scripts {
    public class LookAroundIdleScript : IScript {
        public static LookAroundIdleScript Instance = new LookAroundIdleScript();

        public string Code() {
            return "dornenor.script.LookAroundIdle";
        }

        public IEnumerable<Timestep> Start(Villager villager) {
            Timestep timeout = villager.Step + 45000000L;
            var pickDirectionDelay = default(Timestep);
            var nextEmote = default(Timestep);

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

                if (nextEmote < villager.Step) {
                    if (pickDirectionDelay < villager.Step) {
                        // A random point in the unit disc, normalized, gives a random direction,
                        // and its Y becomes the world Z so the heading stays level. A new
                        // direction is picked only once the delay of at least 2000000 and below
                        // 10000000 units has passed, and that is checked only when an emote has
                        // finished.
                        Vector2D dir = GameContext.RandomSource.NextVector2DInSphere().Normalized();
                        Heading heading = Heading.FromVector(new Vector3D(dir.X, 0.0, dir.Y));
                        villager.SmoothSetHeading(heading);
                        pickDirectionDelay = villager.Step + GameContext.RandomSource.Next(2000000, 10000000);
                    }

                    nextEmote = villager.Step + villager.Emote("dornenor.emote.LookAround");
                }

                yield return villager.Step + 500L;
            }
        }
    }
}
