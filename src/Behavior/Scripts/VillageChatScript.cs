/*
 * A script with this code string whose Start yields no timestep and ends immediately. One shared
 * static Instance serves all callers.
 */
using System.Collections.Generic;
using Plukit.Base;

namespace Dornenor.Behavior.Scripts {
    public class VillageChatScript : IScript {
        public static VillageChatScript Instance = new VillageChatScript();

        public string Code() {
            return "dornenor.script.VillageChatScript";
        }

        public IEnumerable<Timestep> Start(Villager villager) {
            yield break;
        }
    }
}
