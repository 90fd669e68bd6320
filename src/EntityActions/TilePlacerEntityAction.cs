/*
 * Places a tile when the player releases Main after holding it. Start skips its setup when the
 * "canceled" cookie is set or Alt is down. Otherwise it needs a TilePlacerItem, clears
 * "endFailSafe", plays the begin animation into Loop and turns on the item's placement preview.
 * LogicLoop, registered with Loop, watches the buttons: Alt marks the action canceled and ends it,
 * and releasing Main places a tile at the looked-at cell and ends it. End runs OnCancel, which
 * hides the preview, resets "canceled" to false and queues no next action. EndUpdate restarts the
 * action while Main is held without Alt.
 */
using JetBrains.Annotations;
using Plukit.Base;
using Dornenor.Items;
using Dornenor.Logic;

namespace Dornenor.EntityActions
{
    public class TilePlacerEntityAction : EntityActionDriver
    {
        private readonly string _animationGroup;

        public static string KindCode()
        {
            return "dornenor.entityAction.TilePlacerAction";
        }

        public TilePlacerEntityAction()
        {
            RegisterState("Loop", Loop, true, LogicLoop);
            RegisterState("End", End, true, EndUpdate);
            _animationGroup = "dornenor.emote.UndockItem";
        }

        private void EndUpdate(Entity entity, EntityUniverseFacade facade)
        {
            // Restarts only with Main down and Alt up, which is the reverse of the Alt-driven
            // chaining in the pickup actions.
            if (!entity.Controller.ControlState(ControlAxis.Main).Down) return;
            if (entity.Controller.ControlState(ControlAxis.Alt).Down) return;

            Start(entity, facade);
        }

        public override string Kind()
        {
            return KindCode();
        }

        public override void Start(Entity entity, EntityUniverseFacade facade)
        {
            // Both early returns leave the action without starting an animation or preview.
            if (entity.Logic.ActionFacade.GetActionCookie("canceled", false)) return;
            if (entity.Controller.ControlState(ControlAxis.Alt).Down) return;

            var tilePlacerItem = entity.Inventory.ActiveItem().Item as TilePlacerItem;
            if (tilePlacerItem == null)
            {
                RunAnimation(entity, _animationGroup + ".end", "End");
                return;
            }

            entity.Logic.ActionFacade.SetActionCookie("endFailSafe", 0L);
            RunAnimation(entity, _animationGroup + ".begin", "Loop");
            // The preview is turned on only after the hold loop begins; OnCancel turns it off, but
            // only if the active item is still a TilePlacerItem.
            tilePlacerItem.ShowTilePlacementPreview = true;
        }

        protected override void OnCancel(Entity entity)
        {
            base.OnCancel(entity);
            var tilePlacerItem = entity.Inventory.ActiveItem().Item as TilePlacerItem;
            if (tilePlacerItem != null)
            {
                tilePlacerItem.ShowTilePlacementPreview = false;
            }
            // "canceled" is reset here, so a cancel set in LogicLoop lasts only until End runs
            // OnCancel.
            entity.Logic.ActionFacade.SetActionCookie("canceled", false);
            entity.Logic.ActionFacade.NoNextAction();
        }

        private void LogicLoop(Entity entity, EntityUniverseFacade facade)
        {
            var tilePlacerItem = entity.Inventory.ActiveItem().Item as TilePlacerItem;
            if (tilePlacerItem == null)
            {
                RunAnimation(entity, _animationGroup + ".end", "End");
                return;
            }
            if (entity.Controller.ControlState(ControlAxis.Alt).Down)
            {
                entity.Logic.ActionFacade.SetActionCookie("canceled", true);
                RunAnimation(entity, _animationGroup + ".end", "End");
                return;
            }
            // This point is reached only with Alt up; with Main also up and the flag set, the flag
            // is cleared and the update returns while still in Loop.
            if (!entity.Controller.ControlState(ControlAxis.Main).Down && !entity.Controller.ControlState(ControlAxis.Alt).Down && entity.Logic.ActionFacade.GetActionCookie("canceled", false))
            {
                entity.Logic.ActionFacade.SetActionCookie("canceled", false);
                return;
            }
            // The tile is placed on the release of Main, and only if a tile is in view; the action
            // ends either way.
            if (entity.Controller.ControlState(ControlAxis.Main).UpClick)
            {
                Vector3I location;
                Vector3I normal;
                if (entity.Logic.ItemFacade.LookingAtTile(out location, out normal))
                {
                    // Setting "endFailSafe" to 1 makes a pending Loop step go to End instead of
                    // replaying the hold animation.
                    entity.Logic.ActionFacade.SetActionCookie("endFailSafe", 1L);
                    tilePlacerItem.PlaceTile(entity, facade, location, normal);
                }
                RunAnimation(entity, _animationGroup + ".end", "End");
                return;
            }
            // Main was released without an UpClick being seen, so the action ends without placing
            // a tile.
            if (!entity.Controller.ControlState(ControlAxis.Main).Down)
            {
                RunAnimation(entity, _animationGroup + ".end", "End");
                return;
            }
        }

        public void Loop(Entity entity, EntityUniverseFacade facade)
        {
            if (entity.Logic.ActionFacade.GetActionCookie("endFailSafe", 0L) == 1L)
            {
                RunAnimation(entity, _animationGroup + ".end", "End");
                return;
            }
            RunAnimation(entity, _animationGroup + ".hold", "Loop");
        }

        public void End(Entity entity, EntityUniverseFacade facade)
        {
            OnCancel(entity);
        }
    }
}
