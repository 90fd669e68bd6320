/*
 * Interface for items that act when docked, given entity, facade, modifier flag, stack and
 * rotation.
 */
using Plukit.Base;
using Dornenor.Logic;

namespace Dornenor.Items {
	public interface IDockableActionItem {
		void Dock(Entity entity, EntityUniverseFacade facade, bool modifier, ItemStack stack, uint rotation);
	}
}
