/*
 * Keeps a villager in wandering mode with no end, setting the flag again every 10000 steps, until
 * a player interaction switches it to dialogue.
 */
using System.Collections.Generic;
using Plukit.Base;
using Dornenor.Behavior.Entities;

namespace Dornenor.Behavior.Scripts
{
    public class WanderForestBunnyScript : IScript
    {

        public static WanderForestBunnyScript Instance = new WanderForestBunnyScript();

        public static WalkParameters WalkParameters = new WalkParameters { Wandering = false, Slow = false, Unimportant = false };

        public string Code()
        {
            return "dornenor.script.WanderForestBunnyScript";
        }
        public IEnumerable<Timestep> Start(Villager villager)
        {
            while (true)
            {
                // Set on every pass, so if something clears the flag it comes back within one
                // wait.
                villager.EntityLogic.SetWandering(true);
                if (villager.PeekWasInteracted(out _))
                {
                    villager.StopFollowingPath();
                    villager.StartScript(PlayerDialogueScript.Instance);
                    // Wandering is switched off only here, because this is the loop's only way
                    // out.
                    villager.EntityLogic.SetWandering(false);
                    yield break;
                }
                yield return villager.Step + 10000;
            }
        }
    }
}
