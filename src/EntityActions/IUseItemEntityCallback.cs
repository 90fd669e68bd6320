using Plukit.Base;
using Dornenor.Logic;

namespace Dornenor.EntityActions
{
    /// <summary>
    /// Implemented by entity logic (tile state entities or free entities) that reacts when a
    /// player uses the held item on it; UseItemEntityAction calls it with the targeted tile.
    /// </summary>
    public interface IUseItemEntityCallback
    {
        void UseItem(Entity entity, EntityUniverseFacade facade, Vector3I position);
    }
}
