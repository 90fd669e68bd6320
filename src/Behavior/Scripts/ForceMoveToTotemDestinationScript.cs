/*
 * Moves a villager to a point inside the totem given by PollIntendedTotem, after the wait time
 * that call also supplies, and keeps retrying until it is within 5.0 of that point. An object
 * point for the intended tile code is tried first, then one with an empty code. If both fail, the
 * script ends without stopping the villager.
 */
using System.Collections.Generic;
using Plukit.Base;
using Dornenor.Behavior.Entities;

namespace Dornenor.Behavior.Scripts {
    public class ForceMoveToTotemDestinationScript : IScript {
        public static ForceMoveToTotemDestinationScript Instance = new ForceMoveToTotemDestinationScript();

        public static WalkParameters WalkParameters = new WalkParameters {
            Slow = false,
            Unimportant = false,
            Wandering = false
        };

        public string Code() {
            return "dornenor.script.ForceMoveToTotemDestinationScript";
        }

        public IEnumerable<Timestep> Start(Villager villager) {
            Totem t;
            long waitTime;
            string intendedTile;

            if (villager.PollIntendedTotem(out t, out waitTime, out intendedTile)) {
                yield return villager.Step + waitTime;

                if (t != null) {
                    Waypoint waypoint;
                    PathWalkTarget point;

                    if (!t.TryPickObjectPointWithinTotem(villager.GetFacade(), intendedTile, out point, out waypoint))
                        if (!t.TryPickObjectPointWithinTotem(villager.GetFacade(), "", out point, out waypoint))
                            yield break;

                    // Each round walks only while the villager is not engaged in a conversation,
                    // checking every 10000 Timestep units and dropping the walk once a
                    // conversation starts. The outer loop then waits and walks again from wherever
                    // the villager now is.
                    do {
                        if (!villager.GetCurrentEngagementInConversation()) {
                            villager.WalkPath(point, waypoint, WalkParameters, double.MaxValue);

                            while (true) {
                                if (!villager.IsFollowingPath() || villager.GetCurrentEngagementInConversation()) {
                                    break;
                                }

                                yield return villager.Step + 10000L;
                            }

                            villager.StopFollowingPath();
                        }

                        yield return villager.Step + 10000L;
                    } while ((villager.Physics().Position - point.Position.ToVector3D()).Length() > 5.0);
                }
            }
            villager.Stop();
        }
    }
}
