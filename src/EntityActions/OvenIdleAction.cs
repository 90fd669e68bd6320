/*
 * An entity action that does nothing, registered under its own kind code: Start, Update and both
 * Cancel overloads are empty. It always reports itself cancellable, reports false for inventory
 * use and prev/next use, and never locks the player's position.
 */
using Dornenor.Items;
using Dornenor.Logic;

namespace Dornenor.EntityActions
{
    internal sealed class OvenIdleAction : IEntityAction
    {
        public void Dispose() {}
        public void Load() {}
        public string Kind()
        {
            return KindCode();
        }

        public static string KindCode()
        {
            return "dornenor.entityAction.OvenIdleAction";
        }

        public void Start(Entity entity, EntityUniverseFacade facade)
        {
            // Nothing to start
        }

        public void Update(Entity entity, EntityUniverseFacade facade)
        {
            // Nothing to update
        }

        /// <summary>
        /// Always true, so another action can replace this idle state at any time.
        /// </summary>
        public bool Cancellable(Entity entity)
        {
            return true;
        }

        public bool AllowInventoryUse(Entity entity)
        {
            return false;
        }

        public bool PrevNextInUse(Entity entity)
        {
            return false;
        }

        public void Cancel(Entity entity)
        {
        }

        public void Cancel()
        {
        }

        public bool LocksPlayerPosition()
        {
            return false;
        }
    }
}
