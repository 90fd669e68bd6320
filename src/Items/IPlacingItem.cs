/*
 * Interface for items that try placing at a tile location, returning the outcome as a bool.
 */
using Plukit.Base;
using Dornenor.Logic;

namespace Dornenor.Items {
	public interface IPlacingItem {
		bool Place(Entity entity, Vector3I location, EntityUniverseFacade facade, bool firstPlacementAttempt);
	}
}
