/*
 * Plays a bug-net sequence: the begin emote, then a swing and reel at either the floor or the wall
 * chosen by a coin flip, then the end emote. After that the villager is stopped and started on
 * WanderScript. There are no interaction or conversation checks, so the sequence always plays to
 * the end.
 */
using System.Collections.Generic;
using Plukit.Base;
using Dornenor.Core;
using Dornenor.Logic;

namespace Dornenor.Behavior.Scripts {
    public class SwingNetScript : IScript {
        public static SwingNetScript Instance = new SwingNetScript();

        public string Code() {
            return "dornenor.script.SwingNetScript";
        }

        public IEnumerable<Timestep> Start(Villager villager) {
            yield return villager.Step + villager.Emote("dornenor.emote.BugNet.begin");

            // The floor variant is chosen when Next(2) returns a positive value, and the wall
            // variant otherwise.
            if (GameContext.RandomSource.Next(2) > 0) {
                yield return villager.Step + villager.Emote("dornenor.emote.BugNet.swingFloor.swing");
                yield return villager.Step + villager.Emote("dornenor.emote.BugNet.swingFloor.reel");
            } else {
                yield return villager.Step + villager.Emote("dornenor.emote.BugNet.swingWall.swing");
                yield return villager.Step + villager.Emote("dornenor.emote.BugNet.swingWall.reel");
            }

            yield return villager.Step + villager.Emote("dornenor.emote.BugNet.end");
            villager.Stop();
            villager.StartScript(WanderScript.Instance);
        }
    }
}
