/*
 * Walks a villager at full speed to a random forested region of its village, then calls GoIdle.
 * With no forested regions it goes idle at once. Otherwise it polls every step until the path ends
 * or a player interaction starts dialogue, with no timeout.
 */
namespace Dornenor.Behavior.Scripts {
	using System.Collections.Generic;
        using Plukit.Base;
        using Dornenor.Behavior.Entities;
        using Dornenor.Logic;

        public class WanderForestScript : IScript {

		public static WanderForestScript Instance = new WanderForestScript();

		public static WalkParameters WalkParameters = new WalkParameters { Wandering = false, Slow = false, Unimportant = false };

		public string Code(){
			return "dornenor.script.WanderForestScript";
		}
		public IEnumerable<Timestep> Start(Villager villager) {
			// forced walk to forest
			if (villager.Village.ForestedRegions.Count > 0) {
				// Random index into the region list; the count check above rules out an empty
				// list.
				Vector3I pos = villager.Village.ForestedRegions[GameContext.RandomSource.Next(villager.Village.ForestedRegions.Count)];

				villager.WalkPath(new PathWalkTarget(pos), null, WalkParameters, double.MaxValue);
				while (true) {

					if (villager.PeekWasInteracted(out var id)) {
						villager.StopFollowingPath();
						villager.StartScript(PlayerDialogueScript.Instance);
						yield break;
					}
					if (!villager.IsFollowingPath()) {
						break;
					}

					yield return villager.Step + 1;
				}
				// The path is stopped explicitly once it is no longer being followed, before the
				// villager goes idle.
				villager.StopFollowingPath();
			}
			villager.GoIdle();
		}
	}
}
