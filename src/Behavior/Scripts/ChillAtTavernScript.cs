/*
 * Sends a villager to a random object point in the village's valid tavern totem and then to
 * ChillingScript. Start yields the next step to resume at, checking once per step for a player
 * interaction, which switches to PlayerDialogueScript, or for the path to end. With no valid
 * tavern or no point picked, waypoint stays null and the villager stops and chills where it is.
 */
using System.Collections.Generic;
using Plukit.Base;
using Dornenor.Behavior.Entities;
using Dornenor.Logic;

namespace Dornenor.Behavior.Scripts {
    public class ChillAtTavernScript : IScript {
        public static ChillAtTavernScript Instance = new ChillAtTavernScript();
        public static WalkParameters WalkParameters = new WalkParameters {
            Slow = false,
            Unimportant = false,
            Wandering = false
        };

        public string Code() {
            return "dornenor.script.ChillAtTavernScript";
        }

        public IEnumerable<Timestep> Start(Villager villager) {
            Waypoint waypoint = null;
            var pos = default(PathWalkTarget);

            Totem tavern;
            if (villager.Village.TryGetValidTotemOfType("dornenor.totem.workplace.Tavern", out tavern)) {
                tavern.TryPickRandomObjectPointWithinTotem(villager.Village.VillageDirector.UniverseFacade, out pos, out waypoint);
            }

            if (waypoint != null) {
                Logger.WriteLine("Valid totem found, heading to tavern: " + villager.NameCode);
                villager.WalkPath(pos, waypoint, WalkParameters, double.MaxValue);
                // The walk is abandoned after 60000000 Timestep units even if the path is still
                // being followed; StopFollowingPath below then cancels it.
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

            villager.Stop();
            villager.StartScript(ChillingScript.Instance);
        }
    }
}
