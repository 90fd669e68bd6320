/*
 * Plays the shrug emote once and ends after its returned length.
 */
using System.Collections.Generic;
using Plukit.Base;
using Dornenor.Logic;

namespace Dornenor.Behavior.Scripts {
    public class ShrugScript : IScript {
        public static ShrugScript Instance = new ShrugScript();

        public string Code() {
            return "dornenor.script.ShrugScript";
        }

        public IEnumerable<Timestep> Start(Villager villager) {
            yield return villager.Step + villager.Emote("dornenor.emote.Shrug");
        }
    }
}
