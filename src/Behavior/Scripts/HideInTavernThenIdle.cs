/*
 * Sends the villager at the quicker walk setting to the village tavern. It aims for an office
 * chair point first and otherwise any object point in the tavern. It then pins the villager in
 * place with StayingStill and a stand-around idle. Villagers already staying still or preparing to
 * leave town skip the walk. The walk ends on arrival or after a fixed number of timesteps, and no
 * interaction check is made along the way.
 */
using System.Collections.Generic;
using Plukit.Base;
using Dornenor.Behavior.Entities;
using Dornenor.Core;
using Dornenor.Effects;
using Dornenor.Logic;
using Dornenor.TileStates;

namespace Dornenor.Behavior.Scripts
{
    public class HideInTavernThenIdle : IScript
    {
        public static HideInTavernThenIdle Instance = new HideInTavernThenIdle();
        public static WalkParameters WalkParameters = new WalkParameters { Slow = false, Unimportant = false, Wandering = false };

        public string Code()
        {
            return "dornenor.script.HideInTavernThenIdle";
        }

        public IEnumerable<Timestep> Start(Villager villager)
        {
            if (villager.StayingStill || villager.PreparingToLeaveTown)
            {
                // Before stopping, the walking setting is reset to 1.0, the value opposite to the
                // 2.0 used for the tavern walk.
                villager.WalkQuickly(1.0);
                villager.Stop();
                villager.StartScript(StandAroundIdleScript.Instance);
                yield break;
            }

            villager.WalkQuickly(2.0);
            Waypoint waypoint = null;
            PathWalkTarget pos = new PathWalkTarget();
            Totem tavern;
            if (villager.Village.TryGetValidTotemOfType("dornenor.totem.workplace.Tavern", out tavern))
            {
                // Any object point is picked only when no OfficeChair point is available.
                if (!tavern.TryPickObjectPointWithinTotem(villager.Village.VillageDirector.UniverseFacade, "dornenor.tileObject.office.OfficeChair", out pos, out waypoint))
                    tavern.TryPickRandomObjectPointWithinTotem(villager.Village.VillageDirector.UniverseFacade, out pos, out waypoint);
            }
            if (waypoint != null)
            {
                Logger.WriteLine("Valid totem found, heading to tavern: " + villager.NameCode);
                villager.WalkPath(pos, waypoint, WalkParameters, double.MaxValue);
                // The walk is capped at 60000000 timesteps past the current step.
                Timestep timeout = villager.Step + 60000000L;
                while (timeout > villager.Step)
                {
                    if (!villager.IsFollowingPath()) break;
                    // Polls every 1000 timesteps. Player interaction is not checked here, so it
                    // does not cut the walk short.
                    yield return villager.Step + 1000L;
                }
                villager.StopFollowingPath();
            }
            villager.Stop();
            // With StayingStill set, a later run of this script takes the early branch above
            // instead of walking again.
            villager.SetStayingStill(true);
            villager.StartScript(StandAroundIdleScript.Instance);
            yield break;
        }
    }
}
