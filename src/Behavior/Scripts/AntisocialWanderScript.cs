/*
 * A script under its code string whose Start yields no timestep, so it ends at once. A shared
 * static Instance serves all callers.
 */
using System.Collections.Generic;
using Plukit.Base;

namespace Dornenor.Behavior.Scripts {
    public class AntisocialWanderScript : IScript {
        public static AntisocialWanderScript Instance = new AntisocialWanderScript();

        public string Code() {
            return "dornenor.script.AntisocialWanderScript";
        }

        public IEnumerable<Timestep> Start(Villager villager) {
            yield break;
        }
    }
}
