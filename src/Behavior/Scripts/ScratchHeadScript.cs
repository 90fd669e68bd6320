/*
 * Plays the head-scratch emote once and ends after the length that Emote returns.
 */
using System.Collections.Generic;
using Plukit.Base;
using Dornenor.Logic;

namespace Dornenor.Behavior.Scripts {
    public class ScratchHeadScript : IScript {
        public static ScratchHeadScript Instance = new ScratchHeadScript();

        public string Code() {
            return "dornenor.script.ScratchHeadScript";
        }

        public IEnumerable<Timestep> Start(Villager villager) {
            yield return villager.Step + villager.Emote("dornenor.emote.ScratchHead");
        }
    }
}
