/*
 * Picks one idle activity by weight, stops the villager and starts the chosen script, all without
 * yielding a timestep of its own. The weights total 45: standing around and looking around get 15
 * each, reading gets 10 and kicking a stone gets 5, so a stone kick carries 5 of the 45.
 */
using System;
using System.Collections.Generic;
using Plukit.Base;
using Dornenor.Core;

namespace Dornenor.Behavior.Scripts {
    public class ChillingScript : IScript {
        public static ChillingScript Instance = new ChillingScript();

        public string Code() {
            return "dornenor.script.ChillingScript";
        }

        public IEnumerable<Timestep> Start(Villager villager) {
            IScript subScript = GameContext.RandomSource.WeighedChoice(new[] {
                new KeyValuePair<double, Func<IScript>>(10d, () => ReadBookStandingScript.Instance), 
                new KeyValuePair<double, Func<IScript>>(15d, () => StandAroundIdleScript.Instance),
                new KeyValuePair<double, Func<IScript>>(15d, () => LookAroundIdleScript.Instance),
                new KeyValuePair<double, Func<IScript>>(5d, () => KickStoneScript.Instance) 
            });
            villager.Stop();
            villager.StartScript(subScript);
            yield break;
        }
    }
}
