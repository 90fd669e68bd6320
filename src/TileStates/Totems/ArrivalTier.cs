/*
 * Arrival tiers from None through Early and Mid to Late, valued zero to three.
 */
namespace Dornenor.TileStates.Totems {
	public enum ArrivalTier {
		None,
		Early,
		Mid,
		Late
	}
}
