/*
 * Holds random-visit settings read from a configuration blob and decides whether a village allows
 * a spawn. Visiting must be enabled and, if a global is named, the village must hold that global
 * set to true.
 */
using Plukit.Base;
using Dornenor.Core;

namespace Dornenor.Behavior
{
	public class RandomVisitComponent
	{
		public int MaxStay { get; private set; }
		public float Chance { get; private set; }
		public bool CanVisitRandom { get; private set; }

		public string RequiresGlobal { get; private set; }

		public string Spawner { get; private set; }

		public bool Postman { get; private set; }

		public RandomVisitComponent(
			Blob config
			)
		{
			RequiresGlobal = config.GetString("requiresGlobal", "");
			Spawner = config.GetString("spawner", "");
			Postman = config.GetBool("postMan", false);
			// When postMan is set, CanVisitRandom, MaxStay and Chance stay at their defaults, so
			// CanSpawn returns false.
			if (!Postman)
			{
				CanVisitRandom = config.GetBool("canVisitRandom", true);
				MaxStay = (int)config.GetLong("maxStay", 0);
				Chance = (float)config.GetDouble("chance", 0.0);
			}
		}

		public bool CanSpawn(
			Village village,
			IDirectorUniverseFacade facade
			)
		{
			if (!CanVisitRandom) return false;
			if (RequiresGlobal.IsNullOrEmpty()) return true;
			bool global;
			// A named global missing from the village counts as false.
			if (!village.Globals.TryGetValue(RequiresGlobal, out global)) return false;
			return global;
		}
	}
}
