/*
 * Walks a villager toward a random chill spot, then starts ChillingScript. While it walks, each
 * step is checked: a pending conversation request ends the script, a player interaction switches
 * to PlayerDialogueScript, and arrival or the timeout stops the walk.
 */
using System.Collections.Generic;
using Plukit.Base;
using Dornenor.Behavior.Entities;
using Dornenor.Logic;

namespace Dornenor.Behavior.Scripts {
    public class ChillScript : IScript {

        public static WalkParameters WalkParameters = new WalkParameters() { Slow=false, Unimportant=false, Wandering=false, };
        
        public static ChillScript Instance = new ChillScript();

        public string Code() {
            return "dornenor.script.ChillScript";
        }

        public IEnumerable<Timestep> Start(Villager villager) {
            var waypoint = villager.Village.WaypointManager.FindRandomChillspot(villager);
            if (waypoint != null) {
                villager.WalkPath(new PathWalkTarget(waypoint.Position), waypoint, WalkParameters, double.MaxValue);
                // The walk is abandoned once villager.Step passes 30000000 beyond its start.
                var timeout = (villager.Step + 30000000L);
                while (timeout > villager.Step) {
                    if (villager.PollConversationRequest()) {
                        // Returns without stopping the path, calling Stop or starting
                        // ChillingScript.
                        yield break;
                    }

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
            // Also reached when no chill spot exists, so the villager still moves on to
            // ChillingScript.
            villager.Stop();
            villager.StartScript(ChillingScript.Instance);
        }
    }
}
