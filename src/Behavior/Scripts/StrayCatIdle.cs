/*
 * Marks the cat so it refuses night teleporting, then starts WanderScript.
 */
namespace Dornenor.Behavior.Scripts {
	using System.Collections.Generic;
	using System;
	using Dornenor.Behavior.Entities;
	using Plukit.Base;
	using Dornenor.Core;

	public class StrayCatIdle : IScript {

		public static StrayCatIdle Instance = new StrayCatIdle();

		public string Code(){
			return "dornenor.script.StrayCatIdle";
		}
		public IEnumerable<Timestep> Start(Villager villager) {
            villager.SetRefuseNightTeleport();

            // With a single entry the weighted pick has no alternative, so WanderScript is always
            // the one started.
            villager.StartScript(GameContext.RandomSource.WeighedChoice(new[] { new KeyValuePair<double, Func<IScript>>(5, () => WanderScript.Instance) }));
            yield break;
        }
    }
}
