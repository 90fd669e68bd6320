using System;
using Dornenor.Logic;

namespace Dornenor.EntityActions
{
    /// <summary>
    /// An action an entity performs over several updates (swinging a tool, eating, sitting...).
    /// Actions are found by the Loader, loaded once and kept in EntityActionDatabase under
    /// Kind(); one instance serves every entity, so per-entity state lives on the entity.
    /// </summary>
    public interface IEntityAction : IDisposable
    {
        void Load();
        string Kind();
        void Start(Entity entity, EntityUniverseFacade facade);
        void Update(Entity entity, EntityUniverseFacade facade);
        bool Cancellable(Entity entity);
        bool AllowInventoryUse(Entity entity);
        bool PrevNextInUse(Entity entity);
        void Cancel(Entity entity);
        bool LocksPlayerPosition();
    }
}
