using Plukit.Base;
using Dornenor.Logic;

namespace Dornenor.EntityActions
{
    /// <summary>
    /// Implemented by tile state entity logic that reacts when a player uses the object itself;
    /// UseObjectEntityAction calls it with the targeted tile.
    /// </summary>
    public interface IUseObjectEntityCallback
    {
        void UseObject(Entity entity, EntityUniverseFacade facade, Vector3I position);
    }
}
