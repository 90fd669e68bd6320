/*
 * Handles a charge-and-release use of magic water. Start plays the begin animation into "Begin"
 * and resets the "charge" cookie to 0. Begin and Charge both run Charge: while Main is held it
 * waters, replaying the swing into Begin on success and the hold animation into Charge otherwise.
 * Releasing Main plays the swing into Hit, which waters once more and plays the end animation into
 * End. End queues no next action and sets "charge" to -1.
 */
using JetBrains.Annotations;
using Plukit.Base;
using Dornenor.Items.Farming.MagicWater;
using Dornenor.Logic;

namespace Dornenor.EntityActions
{
    internal sealed class MagicWaterEntityAction : EntityActionDriver
    {
        public MagicWaterEntityAction()
        {
            // "Begin" and "Charge" share one handler, so the begin animation and each hold loop
            // lead to the same checks.
            RegisterState("Begin", Charge, true);
            RegisterState("Charge", Charge, true);
            RegisterState("Hit", Hit, true);
            RegisterState("End", End, true);
        }

        public static string KindCode()
        {
            return "dornenor.entityAction.MagicWater.Start";
        }

        public override string Kind()
        {
            return KindCode();
        }

        public override void Start(Entity entity, EntityUniverseFacade facade)
        {
            RunAnimation(entity, "dornenor.emote.Seed.begin", "Begin");
            // The "charge" cookie is set here and at End but is not read anywhere else in this
            // class.
            entity.Logic.ActionFacade.SetActionCookie("charge", 0L);
        }

        public void Charge(Entity entity, EntityUniverseFacade facade)
        {
            var magicWaterTool = entity.Inventory.ActiveItem().Item as MagicWaterTool;
            if (magicWaterTool == null)
            {
                Logger.WriteLine("Not holding magic water during a magic water action");
                Cancel(entity);
                return;
            }
            // Releasing Main leads to the final swing; a success while held goes back to Begin
            // instead.
            if (!entity.Controller.ControlState(ControlAxis.Main).Down)
            {
                RunAnimation(entity, "dornenor.emote.Seed.swing", "Hit");
                return;
            }
            bool watered = magicWaterTool.Water(entity, facade);
            if (watered)
            {
                RunAnimation(entity, "dornenor.emote.Seed.swing", "Begin");
                return;
            }
            RunAnimation(entity, "dornenor.emote.Seed.hold", "Charge");
        }

        public void Hit(Entity entity, EntityUniverseFacade facade)
        {
            MagicWaterTool magicWaterItem = entity.Inventory.ActiveItem().Item as MagicWaterTool;
            if (magicWaterItem == null)
            {
                Logger.WriteLine("Not holding magic water during a magic water action");
                Cancel(entity);
                return;
            }
            // This final watering runs whatever it returns, and the end animation always follows.
            magicWaterItem.Water(entity, facade);
            RunAnimation(entity, "dornenor.emote.Seed.end", "End");
        }

        public void End(Entity entity, EntityUniverseFacade facade)
        {
            entity.Logic.ActionFacade.NoNextAction();
            entity.Logic.ActionFacade.SetActionCookie("charge", -1L);
        }
    }
}
