/*
 * Tracked statistics with explicit values from zero to ten, so each number stays fixed even if
 * members are reordered.
 */
namespace Dornenor.Server {
	public enum Statistic {
		PlantsWatered = 0,
		TilesHoed = 1,
		PlantsHarvested = 2,
		SeedsPlanted = 3,
		ItemsSold = 4,
		BugsCaught = 5,
		DistanceWalked = 6,
		ItemsGathered = 7,
		FishCaught = 8,
		ItemsBought = 9,
		CommandsUsed = 10
	}
}
