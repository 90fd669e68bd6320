/*
 * Plants seeds for as long as the main button is held. Start records the anchored tile under the
 * cursor in "plantSeedLoc", sets "plantSeedFirst", and plays the begin animation; the Begin and
 * Charge states both run Charge. The first Charge places at the stored location whatever the
 * button state, and later passes re-aim at the cursor each time. A successful placement loops the
 * swing animation, a failed one loops the hold animation while the button is down, and releasing
 * the button goes to End. End stops the chain and sets the "charge" cookie to -1.
 */
using Plukit.Base;
using Dornenor.Items;
using Dornenor.Logic;

namespace Dornenor.EntityActions
{
    internal sealed class SeedEntityAction : EntityActionDriver
    {
        public SeedEntityAction()
        {
            this.RegisterState("Begin", this.Charge, true);
            this.RegisterState("Charge", this.Charge, true);
            this.RegisterState("End", this.End, true);
        }

        public static string KindCode()
        {
            return "dornenor.entityAction.Seed.Start";
        }

        public override string Kind()
        {
            return KindCode();
        }

        public override void Start(Entity entity, EntityUniverseFacade facade)
        {
            Vector3I location;
            // With no anchored tile under the cursor, the action starts nothing.
            if (!entity.Logic.ItemFacade.LookingAtTileAnchor(facade, out location))
                return;

            entity.PlayerEntityLogic.ActionFacade.SetActionCookieVec3I("plantSeedLoc", location);
            entity.PlayerEntityLogic.ActionFacade.SetActionCookie("plantSeedFirst", true);

            this.RunAnimation(entity, "dornenor.emote.Seed.begin", "Begin");
            // "charge" starts at 0 here and End sets it to -1.
            entity.Logic.ActionFacade.SetActionCookie("charge", 0L);
        }

        public void Charge(Entity entity, EntityUniverseFacade facade)
        {
            // A missing cookie counts as the first pass.
            var starting = entity.PlayerEntityLogic.GetActionCookie("plantSeedFirst", true);

            Vector3I location;
            if (starting)
            {
                // The first pass uses the location stored at Start; if that cookie is missing, the
                // action is cancelled.
                if (!entity.PlayerEntityLogic.ActionFacade.GetActionCookieVec3I("plantSeedLoc", out location))
                {
                    this.Cancel(entity);
                    return;
                }
            }
            else
            {
                // On later passes, losing the cursor anchor returns without running an animation.
                if (!entity.Logic.ItemFacade.LookingAtTileAnchor(facade, out location))
                    return;
            }

            var placingItem = entity.Inventory.ActiveItem().Item as IPlacingItem;
            // Anything held that is not an IPlacingItem cancels the action.
            if (placingItem == null)
            {
                Plukit.Base.Logger.WriteLine("Not holding a seed during a seed action");
                this.Cancel(entity);
            }
            else if (!entity.Controller.ControlState(ControlAxis.Main).Down && !starting)
            {
                this.RunAnimation(entity, "dornenor.emote.Seed.end", "End");
            }
            else
            {
                // Place receives the starting flag, so it can treat the first placement
                // differently.
                var success = placingItem.Place(entity, location, facade, starting);
                // The flag is cleared after the first Place whether or not it succeeded, so every
                // later pass aims at the cursor.
                entity.PlayerEntityLogic.SetActionCookie("plantSeedFirst", false);

                if (success)
                {
                    // Recalculate cursor for next available area
                    if (!entity.Logic.ItemFacade.LookingAtTileAnchor(facade, out location))
                        return;

                    // After a success, the swing animation leads back into Charge for the next
                    // placement.
                    this.RunAnimation(entity, "dornenor.emote.Seed.swing", "Charge");
                }
                else if (!entity.Controller.ControlState(ControlAxis.Main).Down)
                {
                    // After a failed placement with the button released, the sequence ends; if the
                    // button is still held, the hold animation retries.
                    this.RunAnimation(entity, "dornenor.emote.Seed.end", "End");
                }
                else
                    this.RunAnimation(entity, "dornenor.emote.Seed.hold", "Charge");
            }
        }

        public void End(Entity entity, EntityUniverseFacade facade)
        {
            entity.Logic.ActionFacade.NoNextAction();
            entity.Logic.ActionFacade.SetActionCookie("charge", -1L);
        }
    }
}
