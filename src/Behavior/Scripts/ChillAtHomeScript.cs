/*
 * Walks a villager to a random point at a place to rest, then switches to ChillingScript; a
 * villager flagged StayingStill skips straight to that switch. The destination comes from a
 * fallback chain: first the player home of RoomieOf when that is set and valid, then the
 * villager's own HomeTotem, then the tavern unless the definition sets IgnoreTavern. The walk is
 * checked each step for up to 60000000 Timestep units, and a player interaction turns it into
 * PlayerDialogueScript.
 */
using System.Collections.Generic;
using Plukit.Base;
using Dornenor.Behavior.Entities;
using Dornenor.Logic;

namespace Dornenor.Behavior.Scripts {
    public class ChillAtHomeScript : IScript {

        public static ChillAtHomeScript Instance = new ChillAtHomeScript();

        public static WalkParameters WalkParameters = new WalkParameters {
            Slow = false,
            Unimportant = false,
            Wandering = false
        };

        public string Code() {
            return "dornenor.script.ChillAtHomeScript";
        }

        public IEnumerable<Timestep> Start(Villager villager) {
            if (villager.StayingStill) {
                villager.Stop();
                villager.StartScript(ChillingScript.Instance);
                yield break;
            }

            Waypoint waypoint = null;
            var pos = default(PathWalkTarget);
            Totem playerHome;
            // Short-circuiting means a later source is tried only when the earlier one is missing,
            // invalid or gives no point. Each TryPick call writes pos and waypoint, and waypoint
            // stays null only if every fallback fails, which is what the check after the chain
            // tests.
            if (string.IsNullOrEmpty(villager.RoomieOf) || !villager.Village.TryGetValidPlayerHome(villager.RoomieOf, out playerHome) || !playerHome.TryPickRandomObjectPointWithinTotem(villager.Village.VillageDirector.UniverseFacade, out pos, out waypoint)) {
                if (villager.HomeTotem == null || !villager.HomeTotem.TryPickRandomObjectPointWithinTotem(villager.Village.VillageDirector.UniverseFacade, out pos, out waypoint)) {
                    Totem tavern;
                    if (!villager.Definition.IgnoreTavern && villager.Village.TryGetValidTotemOfType("dornenor.totem.workplace.Tavern", out tavern)) {
                        tavern.TryPickRandomObjectPointWithinTotem(villager.Village.VillageDirector.UniverseFacade, out pos, out waypoint);
                    }
                }
            }
            if (waypoint != null) {
                Logger.WriteLine("Valid totem found, heading home: " + villager.NameCode);
                villager.WalkPath(pos, waypoint, WalkParameters, double.MaxValue);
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

            // Reached whether or not a waypoint was found, so a villager with nowhere to go still
            // ends up chilling where it stands.
            villager.Stop();
            villager.StartScript(ChillingScript.Instance);
        }
    }
}
