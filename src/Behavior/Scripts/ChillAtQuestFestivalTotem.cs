/*
 * Walks the villager to the totem of the current quest festival, then switches it to
 * ChillingScript. This happens only when the universe reports a quest festival, the festival names
 * a totem type, the village has a valid totem of that type, and a point inside it can be picked.
 * While walking, a player interaction hands over to PlayerDialogueScript. The walk ends when the
 * path ends or after a fixed number of timesteps. Every other route goes straight to chilling.
 */
using System.Collections.Generic;
using Plukit.Base;
using Dornenor.Behavior.Entities;
using Dornenor.Festivals;
using Dornenor.Logic;

namespace Dornenor.Behavior.Scripts
{
    public class ChillAtQuestFestivalTotem : IScript
    {
        public static ChillAtQuestFestivalTotem Instance = new ChillAtQuestFestivalTotem();
        public static WalkParameters WalkParameters = new WalkParameters { Slow = false, Unimportant = false, Wandering = false };

        public string Code()
        {
            return "dornenor.script.ChillAtQuestFestivalTotem";
        }

        public IEnumerable<Timestep> Start(Villager villager)
        {
            Waypoint waypoint = null;
            PathWalkTarget pos = new PathWalkTarget();
            FestivalDefinition fest;
            if (villager.Village.VillageDirector.UniverseFacade.TryGetQuestFestival(out fest))
            {
                if (!fest.FestivalTotem.IsNullOrEmpty())
                {
                    Totem festTotem;
                    if (villager.Village.TryGetValidTotemOfType(fest.FestivalTotem, out festTotem))
                    {
                        // The return value is ignored. The waypoint stays null if the pick fails,
                        // so the check below covers both a missing totem and a failed pick.
                        festTotem.TryPickRandomObjectPointWithinTotem(villager.Village.VillageDirector.UniverseFacade, out pos, out waypoint);
                    }
                    if (waypoint != null)
                    {
                        Logger.WriteLine("Valid totem found, heading to festival totem: " + villager.NameCode);
                        villager.WalkPath(pos, waypoint, WalkParameters, double.MaxValue);
                        // This bounds the walk at 60000000 timesteps past the current step, so a
                        // path that never finishes cannot hold the script forever.
                        Timestep timeout = villager.Step + 60000000L;
                        while (timeout > villager.Step)
                        {
                            EntityId id;
                            if (villager.PeekWasInteracted(out id))
                            {
                                villager.StopFollowingPath();
                                villager.StartScript(PlayerDialogueScript.Instance);
                                yield break;
                            }
                            if (!villager.IsFollowingPath()) break;
                            yield return villager.Step + 1L;
                        }
                        // This runs after arrival and after a timeout, so the villager never keeps
                        // walking once chilling starts.
                        villager.StopFollowingPath();
                    }
                }
            }
            villager.Stop();
            villager.StartScript(ChillingScript.Instance);
            yield break;
        }
    }
}
