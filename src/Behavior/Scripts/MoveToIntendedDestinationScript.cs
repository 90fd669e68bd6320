/*
 * Walks a villager to the destination given by PollIntendedDestination and then starts the script
 * that call returned. The walk is checked every step and ends when the path finishes or the
 * villager comes within the returned stop distance; a player interaction switches to
 * PlayerDialogueScript instead. With no intended destination, the villager stops and goes idle.
 */
using System.Collections.Generic;
using Plukit.Base;
using Dornenor.Behavior.Entities;
using Dornenor.Logic;

namespace Dornenor.Behavior.Scripts {
    public class MoveToIntendedDestinationScript : IScript {
        public static MoveToIntendedDestinationScript Instance = new MoveToIntendedDestinationScript();

        public static WalkParameters WalkParameters = new WalkParameters {
            Slow = false,
            Unimportant = false,
            Wandering = false
        };

        public string Code() {
            return "dornenor.script.MoveToIntendedDestinationScript";
        }

        public IEnumerable<Timestep> Start(Villager villager) {
            Waypoint waypoint;
            IScript action;
            PathWalkTarget point;
            float stopDistance;

            if (villager.PollIntendedDestination(out point, out waypoint, out action, out stopDistance)) {
                villager.WalkPath(point, waypoint, WalkParameters, double.MaxValue);

                while (true) {
                    EntityId id;
                    if (villager.PeekWasInteracted(out id)) {
                        villager.StopFollowingPath();
                        villager.StartScript(PlayerDialogueScript.Instance);
                        yield break;
                    }

                    if (!villager.IsFollowingPath()) {
                        break;
                    }

                    // Distance is measured from the physics position to the target point. A
                    // stopDistance of 0 never triggers, which leaves only the end of the path to
                    // break the loop.
                    if ((villager.Physics().Position - point.Position.ToVector3D()).Length() < stopDistance) {
                        break;
                    }

                    yield return villager.Step + 1L;
                }

                villager.StopFollowingPath();
                villager.StartScript(action);
                yield break;

            }

            villager.Stop();
            villager.GoIdle();
        }
    }
}
