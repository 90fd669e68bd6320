/*
 * Places the held stack onto a dock tile. Start plays the begin animation into "Hit" and hides the
 * item's placement preview. Hit then loops through the hold animation while the main button is
 * held. On release it docks the stack and plays the end animation into "End", which clears the
 * action. The alternate button, a target that is not a dock, or no targeted tile all end the
 * action without docking.
 */
using Plukit.Base;
using Dornenor.Items;
using Dornenor.Logic;
using Dornenor.Particles;
using Dornenor.Player;
using Dornenor.Rendering;
using Dornenor.TileStates.Docks;

namespace Dornenor.EntityActions
{
    public class DockItemAction : EntityActionDriver
    {
        private readonly string _animationGroup;

        public static string KindCode()
        {
            return "dornenor.entityAction.DockItem";
        }

        public DockItemAction()
        {
            RegisterState("Hit", Hit, true, null);
            RegisterState("End", End, true, null);
            _animationGroup = "dornenor.emote.DockItem";
        }

        public override string Kind()
        {
            return KindCode();
        }

        public override void Start(Entity entity, EntityUniverseFacade facade)
        {
            RunAnimation(entity, _animationGroup + ".begin", "Hit");

            // The preview is hidden for the whole action because docking does not place a tile.
            entity.Inventory.ActiveItem().Item.ShowTilePlacementPreview = false;
        }

        public void Hit(Entity entity, EntityUniverseFacade facade)
        {
            var stack = entity.Inventory.ActiveItem();
            if (stack.IsNull())
            {
                Logger.WriteLine("Not holding a tool during a tool action");
                Cancel(entity);
            }
            else if (entity.Controller.ControlState(ControlAxis.Alt).Down)
            {
                RunAnimation(entity, _animationGroup + ".end", "End");
            }
            else
            {
                // Holding Sneak while docking selects the above-table placement.
                bool aboveTable = entity.Controller.ControlState(ControlAxis.Sneak).Down;
                Vector3I hitInformation;
                Vector3I lookingAtTile;
                if (entity.PlayerEntityLogic.LookingAtTile(out lookingAtTile, out hitInformation))
                {
                    // Only a tile whose state logic is a dock accepts the stack. Any other tile
                    // ends the action.
                    if (!(facade.FetchTileStateEntityLogic(lookingAtTile, TileAccessFlags.None, ChunkFetchKind.PlayerAction, EntityId.NullEntityId) is DockTileStateEntityLogic))
                    {
                        RunAnimation(entity, _animationGroup + ".end", "End");
                        return;
                    }

                    if (!entity.Controller.ControlState(ControlAxis.Main).Down)
                    {
                        // The stack is docked once, on release, with the player's current
                        // placement rotation.
                        Item.DockStack(entity, facade, aboveTable, stack, entity.PlayerEntityLogic.TilePlacementRotation());
                        RunAnimation(entity, _animationGroup + ".end", "End");
                    }
                    else
                    {
                        RunAnimation(entity, _animationGroup + ".hold", "Hit");
                    }
                }
                else
                {
                    RunAnimation(entity, _animationGroup + ".end", "End");
                }
            }
        }

        public void End(Entity entity, EntityUniverseFacade facade)
        {
            // Undoes the action's effects first, then stops any follow-up action.
            OnCancel(entity);
            entity.Logic.ActionFacade.NoNextAction();
        }
    }
}
