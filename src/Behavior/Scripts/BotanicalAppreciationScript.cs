/*
 * A script with this code string whose Start yields nothing and returns immediately. One shared
 * static Instance is exposed.
 */
using System.Collections.Generic;
using Plukit.Base;

namespace Dornenor.Behavior.Scripts {
    public class BotanicalAppreciationScript : IScript {
        public static BotanicalAppreciationScript Instance = new BotanicalAppreciationScript();

        public string Code() {
            return "dornenor.script.BotanicalAppreciationScript";
        }

        public IEnumerable<Timestep> Start(Villager villager) {
            yield break;
        }
    }
}
