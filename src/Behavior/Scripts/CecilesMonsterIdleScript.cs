/*
 * Sends the villager on a slow wandering walk to a randomly chosen forested region of its village,
 * then leaves it idle. A player interaction during the walk hands control to PlayerDialogueScript
 * instead. If the village has no forested regions, the walk is skipped and the villager goes idle
 * at once.
 */
using System.Collections.Generic;
using Plukit.Base;
using Dornenor.Behavior.Entities;
using Dornenor.Logic;

namespace Dornenor.Behavior.Scripts
{
    /// <summary>
    /// Start walks slowly to a random forested region, refuses night teleport, and then goes idle.
    /// </summary>
    class CecilesMonsterIdleScript : IScript
    {
        public static CecilesMonsterIdleScript Instance = new CecilesMonsterIdleScript();
        public static WalkParameters WalkParameters = new WalkParameters { Slow = true, Unimportant = false, Wandering = true };

        public string Code()
        {
            return "dornenor.script.CecilesMonsterIdleScript";
        }

        public IEnumerable<Timestep> Start(Villager villager)
        {
            villager.SetRefuseNightTeleport();
            if (villager.Village.ForestedRegions.Count > 0)
            {
                // Picks one forested region at random as the walk target.
                var pos = villager.Village.ForestedRegions[GameContext.RandomSource.Next(villager.Village.ForestedRegions.Count)];
                villager.WalkPath(new PathWalkTarget(pos), null, WalkParameters, double.MaxValue);
                // This loop has no timeout, so it runs until the path ends or a player interacts.
                while(true)
                {
                    EntityId id;
                    if (villager.PeekWasInteracted(out id))
                    {
                        villager.StopFollowingPath();
                        // Dialogue takes over here, so GoIdle below is skipped on this route.
                        villager.StartScript(PlayerDialogueScript.Instance);
                        yield break;
                    }
                    if (!villager.IsFollowingPath()) break;
                    // Resumes one timestep later, so path end and interaction are checked every
                    // step.
                    yield return villager.Step + 1L;
                }
                villager.StopFollowingPath();
            }
            villager.GoIdle();
            yield break;
        }
    }
}
