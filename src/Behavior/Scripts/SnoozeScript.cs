/*
 * A script under this code string whose Start yields nothing and ends at once. A shared static
 * Instance is exposed.
 */
using System.Collections.Generic;
using Plukit.Base;

namespace Dornenor.Behavior.Scripts {
    public class SnoozeScript : IScript {
        public static SnoozeScript Instance = new SnoozeScript();

        public string Code() {
            return "dornenor.script.SnoozeScript";
        }

        public IEnumerable<Timestep> Start(Villager villager) {
            yield break;
        }
    }
}
