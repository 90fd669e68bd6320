/*
 * Walks a villager to a random object point inside the village's TownHall totem, if one exists and
 * yields a waypoint, then starts ChillingScript. The walk ends when the path finishes, a step
 * budget runs out, or a player interaction switches to dialogue; only the dialogue case skips
 * ChillingScript.
 */
using System.Collections.Generic;
using Plukit.Base;
using Dornenor.Behavior.Entities;
using Dornenor.Core;

namespace Dornenor.Behavior.Scripts
{
    public class ChillAtTownHallScript : IScript
    {

        public static ChillAtTownHallScript Instance = new ChillAtTownHallScript();

        public static WalkParameters WalkParameters = new WalkParameters { Wandering = false, Slow = false, Unimportant = false };

        public string Code()
        {
            return "dornenor.script.ChillAtTownHallScript";
        }
        public IEnumerable<Timestep> Start(Villager villager)
        {
            // Stays null when there is no TownHall totem or no point is found, and that skips the
            // walk.
            Waypoint waypoint = null;
            PathWalkTarget target = new PathWalkTarget();


            if (villager.Village.TryGetValidTotemOfType("dornenor.totem.workplace.TownHall", out var square))
            {
                square.TryPickRandomObjectPointWithinTotem(villager.Village.VillageDirector.UniverseFacade, out target, out waypoint);
            }

            if (waypoint != null)
            {
                Logger.WriteLine("Valid totem found, heading to square: " + villager.NameCode);
                villager.WalkPath(target, waypoint, WalkParameters, double.MaxValue);

                // Step budget for the walk; when it runs out the path is stopped wherever the
                // villager stands.
                var timeout = villager.Step + 60000000L;

                while (timeout > villager.Step)
                {
                    if (villager.PeekWasInteracted(out _))
                    {
                        villager.StopFollowingPath();
                        villager.StartScript(PlayerDialogueScript.Instance);
                        yield break;
                    }
                    if (!villager.IsFollowingPath())
                    {
                        break;
                    }
                    yield return villager.Step + 1;
                }
                villager.StopFollowingPath();
            }
            // Runs whether or not the walk happened.
            villager.Stop();
            villager.StartScript(ChillingScript.Instance);
        }
    }
}
