/*
 * Walks a villager slowly to a random nearby waypoint, reserving it on every step, then stops and
 * goes idle. A player interaction switches to PlayerDialogueScript. With no waypoint the script
 * ends at once. Unlike ChillScript, there is no timeout or conversation check.
 */
using System.Collections.Generic;
using Plukit.Base;
using Dornenor.Behavior.Entities;
using Dornenor.Logic;

namespace Dornenor.Behavior.Scripts {
    public class WanderScript : IScript {

        public static WalkParameters WalkParameters = new WalkParameters() { Slow=true, Unimportant=true, Wandering=true, };
        
        public static WanderScript Instance = new WanderScript();

        public string Code() {
            return "dornenor.script.WanderScript";
        }

        public IEnumerable<Timestep> Start(Villager villager) {
            var waypoint = villager.Village.WaypointManager.PathFinder.FindCloseRandomWaypoint(villager, WaypointDatabase.Any, true, true);
            if (waypoint == null) {
                yield break;
            }

            // The last WalkPath argument is drawn between 5 and 15 here, where ChillScript passes
            // double.MaxValue.
            villager.WalkPath(new PathWalkTarget(waypoint.Position), waypoint, WalkParameters, GameContext.RandomSource.NextDouble(5d, 15d));
            while (true) {
                EntityId id;
                if (villager.PeekWasInteracted(out id)) {
                    villager.StopFollowingPath();
                    villager.StartScript(PlayerDialogueScript.Instance);
                    yield break;
                }

                // Re-reserves the waypoint on every step while the villager is walking.
                waypoint.Reserve(villager);

                // Once the path ends, the loop exits to stop the walk and go idle.
                if (!villager.IsFollowingPath()) {
                    break;
                }

                yield return villager.Step + 1L;
            }
            villager.StopFollowingPath();
            villager.GoIdle();
        }
    }
}
