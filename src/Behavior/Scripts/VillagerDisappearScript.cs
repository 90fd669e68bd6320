/*
 * Plays a teleport effect on the villager's entity, waits half a second of timesteps so it can
 * show, then expires the villager.
 */
using System.Collections.Generic;
using Plukit.Base;
using Dornenor.Core;
using Dornenor.Effects;

namespace Dornenor.Behavior.Scripts
{
    public class VillagerDisappearScript : IScript
    {
        public static VillagerDisappearScript Instance = new VillagerDisappearScript();

        public string Code()
        {
            return "dornenor.script.VillagerDisappear";
        }

        public IEnumerable<Timestep> Start(Villager villager)
        {
            villager.Entity().Effects.Trigger(new EffectTrigger("dornenor.effect.generic.Teleport"));
            // The cast to int drops any fraction of a timestep from the half-second wait.
            yield return villager.Step + (long)(int)(0.5 * Constants.TimestepsPerSecond);
            Logger.WriteLine("Expiring villager" + villager.Definition.Code + " on purpose. Don't be alarmed.");
            villager.Expire();
            yield break;
        }
    }
}
