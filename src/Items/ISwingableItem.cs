/*
 * Interface for items that hit when swung, given the acting entity, the facade and an integer
 * charge.
 */
using Dornenor.Logic;

namespace Dornenor.Items {
	public interface ISwingableItem {
		void Hit(Entity entity, EntityUniverseFacade facade, int charge);
	}
}
