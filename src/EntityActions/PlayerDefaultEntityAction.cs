/*
 * The player's fallback action. On every update it passes the main and alt control states to the
 * inventory's ControlItem, so the held item handles the input. Start and both Cancel overloads do
 * nothing, it is always cancellable, and it never locks position.
 */
using Dornenor.Logic;

namespace Dornenor.EntityActions
{
    internal sealed class PlayerDefaultEntityAction : IEntityAction
    {
        public void Dispose() {}
        public void Load() {}
        public string Kind()
        {
            return KindCode();
        }

        public static string KindCode()
        {
            return "dornenor.entityAction.PlayerDefaultAction";
        }

        public void Start(Entity entity, EntityUniverseFacade facade)
        {
            // Nothing to start
        }

        public void Update(Entity entity, EntityUniverseFacade facade)
        {
            // Main and Alt are read fresh on each update, so item use follows the current button
            // state directly.
            entity.Inventory.ControlItem(facade, entity.Controller.ControlState(ControlAxis.Main), entity.Controller.ControlState(ControlAxis.Alt));
        }

        /// <summary>
        /// Always cancellable, so any other action can take over from the default at once.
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
