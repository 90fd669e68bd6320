/*
 * Drives the wand's charging action, slowing the holder while the animation loops. Start begins
 * the charge animation and the slowdown. The Charge, ChargeSplit and ChargeSplit2 states hand off
 * to one another in a cycle. The update callbacks registered with them end the action once the
 * main control is released or the wand is no longer held. End and OnCancel both restore full
 * speed.
 */
using Plukit.Base;
using Dornenor.Core;
using Dornenor.Items.Farming.Wand;
using Dornenor.Logic;

namespace Dornenor.EntityActions
{
	internal sealed class WandEntityAction : EntityActionDriver
	{
		public WandEntityAction()
		{
			// Each state names the next one in its RunAnimation call, so Charge leads to
			// ChargeSplit, ChargeSplit to ChargeSplit2, and ChargeSplit2 back to Charge.
			// ChargeUpdate2 is attached only to ChargeSplit.
			RegisterState("Charge", Charge, true, ChargeUpdate, false);
			RegisterState("ChargeSplit", ChargeSplit, true, ChargeUpdate2, false);
			RegisterState("ChargeSplit2", ChargeSplit2, true, ChargeUpdate, false);
			RegisterState("End", End, true, null, false);
		}

		public static string KindCode()
		{
			return "dornenor.entityAction.Wand";
		}

		public override string Kind()
		{
			return KindCode();
		}

		private static void SetSpeedMult(Entity entity, float speed)
		{
			// Non-player entities are left alone. The speed is clamped to 0..1, so a value of 1.5
			// would be applied as 1.
			if (entity.PlayerEntityLogic != null)
			{
				speed = speed.Clamp(0f, 1f);
				entity.PlayerEntityLogic.VelocityMultiplier = speed;
			}
		}

		public override void Start(Entity entity, EntityUniverseFacade facade)
		{
			RunAnimation(entity, "dornenor.emote.DockItem.charge", "Charge");
			SetSpeedMult(entity, Constants.WateringCanSpeed);
			entity.Logic.ActionFacade.SetActionCookie("charge", -1L);
		}

		public void ChargeUpdate(Entity entity, EntityUniverseFacade facade)
		{
			var item = entity.Inventory.ActiveItem().Item as Wand;

			if (item == null)
			{
				Logger.WriteLine("Not holding a Wand during a Wand action");
				Cancel(entity);
				return;
			}

			// Letting go of the main control plays the end animation, which leads to the End
			// state.
			if (!entity.Controller.ControlState(ControlAxis.Main).Down)
			{
				RunAnimation(entity, "dornenor.emote.DockItem.end", "End");
			}
		}

		public void ChargeUpdate2(Entity entity, EntityUniverseFacade facade)
		{
			var item = entity.Inventory.ActiveItem().Item as Wand;

			if (item == null)
			{
				Logger.WriteLine("Not holding a Wand during a Wand action");
				Cancel(entity);
				return;
			}

			if (!entity.Controller.ControlState(ControlAxis.Main).Down)
			{
				RunAnimation(entity, "dornenor.emote.DockItem.end", "End");
			}
		}

		public void Charge(Entity entity, EntityUniverseFacade facade)
		{
			RunAnimation(entity, "dornenor.emote.DockItem.charge", "ChargeSplit");
		}

		public void ChargeSplit(Entity entity, EntityUniverseFacade facade)
		{
			RunAnimation(entity, "dornenor.emote.DockItem.hold", "ChargeSplit2");
		}

		public void ChargeSplit2(Entity entity, EntityUniverseFacade facade)
		{
			RunAnimation(entity, "dornenor.emote.DockItem.charge", "Charge");
		}

		protected override void OnCancel(Entity entity)
		{
			base.OnCancel(entity);
			SetSpeedMult(entity, 1f);
		}

		public void End(Entity entity, EntityUniverseFacade facade)
		{
			SetSpeedMult(entity, 1f);
			entity.Logic.ActionFacade.NoNextAction();
		}
	}
}
