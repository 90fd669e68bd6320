/*
 * Sends the villager to a random object point inside a randomly picked claimed totem by setting an
 * intended destination with ChillingScript and starting MoveToIntendedDestinationScript. When no
 * totem or no waypoint is found, the villager is stopped and goes idle.
 */
using System.Collections.Generic;
using Plukit.Base;
using Dornenor.Logic;

namespace Dornenor.Behavior.Scripts {
    public class VisitResidentScript : IScript {
        public static VisitResidentScript Instance = new VisitResidentScript();

        public string Code() {
            return "dornenor.script.VisitResidentScript";
        }

        public IEnumerable<Timestep> Start(Villager villager) {
            Totem totem = villager.Village.PickRandomClaimedTotem();
            Waypoint waypoint = null;
            PathWalkTarget pos = new PathWalkTarget();
            if (totem != null) {
                totem.TryPickRandomObjectPointWithinTotem(villager.Village.VillageDirector.UniverseFacade, out pos, out waypoint);
            }
            // A null waypoint covers both the case with no claimed totem and a failed point pick,
            // because the bool returned by TryPickRandomObjectPointWithinTotem is not checked.
            if (waypoint == null) {
                villager.Stop();
                villager.GoIdle();
                yield break;
            }
            
            villager.SetIntendedDestination(pos, waypoint, ChillingScript.Instance, 0.2f);
            villager.StartScript(MoveToIntendedDestinationScript.Instance);
            yield break;
        }
    }
}
