/*
 * Plays a start emote, then the loop emote over and over, then an end emote. Each yield asks to
 * resume after the length that Emote returns. The timeout is set 45,000,000 steps after the start
 * emote ends and is checked only between loop emotes, so the last loop can run past it.
 */
using System.Collections.Generic;
using Plukit.Base;
using Dornenor.Core;
using Dornenor.Logic;

namespace Dornenor.Behavior.Scripts {
    public class LookAtSkyChillingScript : IScript {
        public static LookAtSkyChillingScript Instance = new LookAtSkyChillingScript();

        public string Code() {
            return "dornenor.script.LookAtSkyChillingScript";
        }

        public IEnumerable<Timestep> Start(Villager villager) {
            yield return villager.Step + villager.Emote("dornenor.emote.ReadABookChillingScript.LookAtSky.start");

            Timestep timeout = villager.Step + 45 * 1000000L;

            while (timeout > villager.Step) {
                yield return villager.Step + villager.Emote("dornenor.emote.ReadABookChillingScript.LookAtSky.loop");
            }

            yield return villager.Step + villager.Emote("dornenor.emote.ReadABookChillingScript.LookAtSky.end");
        }
    }
}
