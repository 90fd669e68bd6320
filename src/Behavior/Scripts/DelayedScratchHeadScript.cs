/*
 * Waits 1000000 Timestep units, then plays the scratch-head emote only if the villager still has
 * entity logic and its physics is idle. The last yield holds the script for the duration the emote
 * returns.
 */
using System.Collections.Generic;
using Plukit.Base;

namespace Dornenor.Behavior.Scripts {
    public class DelayedScratchHeadScript : IScript {
        public static DelayedScratchHeadScript Instance = new DelayedScratchHeadScript();

        public string Code() {
            return "dornenor.script.DelayedScratchHeadScript";
        }

        public IEnumerable<Timestep> Start(Villager villager) {
            yield return villager.Step + 1000000L;
            if (villager.EntityLogic == null || !villager.EntityLogic._entity.Physics.Idle) yield break;
            yield return villager.Step + villager.Emote("dornenor.emote.ScratchHead");
        }
    }
}
