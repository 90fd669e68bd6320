/*
 * Sends a villager to a random object point inside the totem named by the active festival, then
 * hands control to ChillingScript. Start is an iterator: each yielded Timestep is the step at
 * which it should be resumed, so the walk is checked once per step. While walking, a player
 * interaction stops the path and switches to PlayerDialogueScript. Arriving, the path ending or
 * the timeout all lead to the same stop-and-chill ending. So do a missing festival, an empty totem
 * code, no valid totem or a failed point pick.
 */
using System.Collections.Generic;
using Plukit.Base;
using Dornenor.Behavior.Entities;
using Dornenor.Logic;

namespace Dornenor.Behavior.Scripts {
    public class ChillAtFestivalTotem : IScript {
        /// <summary>
        /// Single shared instance; the script keeps no per-villager state, since everything lives
        /// in locals of Start.
        /// </summary>
        public static ChillAtFestivalTotem Instance = new ChillAtFestivalTotem();

        public static WalkParameters WalkParameters = new WalkParameters {
            Slow = false,
            Unimportant = false,
            Wandering = false
        };

        public string Code() {
            return "dornenor.script.ChillAtFestivalTotem";
        }

        public IEnumerable<Timestep> Start(Villager villager) {
            Waypoint waypoint = null;
            var pos = default(PathWalkTarget);

            Festivals.FestivalDefinition fest;
            if (villager.Village.VillageDirector.UniverseFacade.TryGetFestival(out fest)) {
                if (!fest.FestivalTotem.IsNullOrEmpty()) {
                    Totem festTotem;

                    if (villager.Village.TryGetValidTotemOfType(fest.FestivalTotem, out festTotem)) {
                        festTotem.TryPickRandomObjectPointWithinTotem(villager.Village.VillageDirector.UniverseFacade, out pos,
                            out waypoint);
                    }

                    if (waypoint != null) {
                        Logger.WriteLine("Valid totem found, heading to festival totem: " + villager.NameCode);
                        villager.WalkPath(pos, waypoint, WalkParameters, double.MaxValue);
                        // The walk is given 60000000 Timestep units from now, but the loop leaves
                        // earlier as soon as IsFollowingPath reports false.
                        Timestep timeout = villager.Step + 60000000L;

                        while (timeout > villager.Step) {
                            EntityId id;
                            if (villager.PeekWasInteracted(out id)) {
                                villager.StopFollowingPath();
                                villager.StartScript(PlayerDialogueScript.Instance);
                                yield break;
                            }

                            if (!villager.IsFollowingPath()) {
                                break;
                            }

                            yield return villager.Step + 1L;
                        }

                        villager.StopFollowingPath();
                    }
                }
            }

            villager.Stop();
            villager.StartScript(ChillingScript.Instance);
        }
    }
}
