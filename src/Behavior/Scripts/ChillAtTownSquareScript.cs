/*
 * Sends a villager to a random object point inside the village's valid town square totem, then
 * hands over to ChillingScript. Start yields the step to resume at and checks once per step for a
 * player interaction, which switches to PlayerDialogueScript, or for the path to end.
 */
using System.Collections.Generic;
using Plukit.Base;
using Dornenor.Behavior.Entities;
using Dornenor.Logic;

namespace Dornenor.Behavior.Scripts {
    public class ChillAtTownSquareScript : IScript {
        public static ChillAtTownSquareScript Instance = new ChillAtTownSquareScript();

        public static WalkParameters WalkParameters = new WalkParameters {
            Slow = false,
            Unimportant = false,
            Wandering = false
        };

        public string Code() {
            return "dornenor.script.ChillAtTownSquareScript";
        }

        public IEnumerable<Timestep> Start(Villager villager) {
            Waypoint waypoint = null;
            var pos = default(PathWalkTarget);

            Totem tavern;
            // The local named tavern holds the town square totem here. If no valid totem exists or
            // no point can be picked, waypoint stays null and the walk is skipped.
            if (villager.Village.TryGetValidTotemOfType("dornenor.totem.workplace.TownSquare", out tavern)) {
                tavern.TryPickRandomObjectPointWithinTotem(villager.Village.VillageDirector.UniverseFacade, out pos, out waypoint);
            }

            if (waypoint != null) {
                Logger.WriteLine("Valid totem found, heading to square: " + villager.NameCode);
                villager.WalkPath(pos, waypoint, WalkParameters, double.MaxValue);
                // Upper bound of 60000000 Timestep units on the walk; the loop usually ends
                // sooner, when the path stops being followed.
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

            // Shared ending for arrival, timeout and the case with no destination.
            villager.Stop();
            villager.StartScript(ChillingScript.Instance);
        }
    }
}
