/*
 * Craft animation styles; Lerp, at value zero, is the only member.
 */
namespace Dornenor.TileStates {
	public enum CraftAnimationType {
		Lerp
	}
}
