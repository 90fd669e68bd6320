/*
 * Sends the fairy on a slow, wandering-style walk to a random forested region of its village, then
 * hands it back through GoIdle. The walk has no waypoint and no timeout; it ends only when the
 * path finishes or a player interaction switches to dialogue.
 */
namespace Dornenor.Behavior.Scripts {
    using System.Collections.Generic;
    using Plukit.Base;
    using Dornenor.Behavior.Entities;
    using Dornenor.Logic;

    public class TrashFairyIdleScript : IScript {

                public static TrashFairyIdleScript Instance = new TrashFairyIdleScript();

        /// <summary>
        /// Wandering and Slow are both on here, unlike the full-speed walk in the forest script.
        /// </summary>
        public static WalkParameters WalkParameters = new WalkParameters { Wandering = true, Slow = true, Unimportant = false };

        public string Code(){
                        return "dornenor.script.TrashFairyIdle";
                }

        public IEnumerable<Timestep> Start(Villager villager) {
            villager.SetRefuseNightTeleport();


            // forced walk to forest
            if (villager.Village.ForestedRegions.Count > 0) {
                // Picks a random index into the region list; the empty case is ruled out just
                // above.
                Vector3I pos = villager.Village.ForestedRegions[GameContext.RandomSource.Next(villager.Village.ForestedRegions.Count)];

                villager.WalkPath(new PathWalkTarget(pos), null, WalkParameters, double.MaxValue);
                // Polled every step with no step budget, so a path that never finishes keeps the
                // fairy here until an interaction comes.
                while (true) {

                    if (villager.PeekWasInteracted(out EntityId id)) {
                        villager.StopFollowingPath();
                        villager.StartScript(PlayerDialogueScript.Instance);
                        yield break;
                    }
                    if (!villager.IsFollowingPath()) {
                        break;
                    }

                    yield return villager.Step + 1;
                }
                villager.StopFollowingPath();
            }

            villager.GoIdle();
        }
    }
}
