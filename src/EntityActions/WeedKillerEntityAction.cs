/*
 * Runs the weed killer while the main control is held, slowing the holder and killing weeds on
 * each update. Start plays the watering charge animation, applies the slowdown and only then
 * checks that a weed killer is held. The Charge, ChargeSplit and ChargeSplit2 states cycle through
 * animations. ChargeUpdate and ChargeUpdate2 call KillWeeds and end the action after release. End
 * and OnCancel both reset the velocity multiplier to 1.
 */
using System;
using Plukit.Base;
using Dornenor.Core;
using Dornenor.Items.Harvesting.WeedKiller;
using Dornenor.Logic;
using Int32 = System.Int32;
using String = System.String;

namespace Dornenor.EntityActions
{
	internal sealed class WeedKillerEntityAction : EntityActionDriver
	{
		public WeedKillerEntityAction()
		{
			RegisterState("Charge", Charge, true, ChargeUpdate, false);
			RegisterState("ChargeSplit", ChargeSplit, true, ChargeUpdate2, false);
			RegisterState("ChargeSplit2", ChargeSplit2, true, ChargeUpdate, false);
			// Only End has no update callback; ChargeUpdate serves Charge and ChargeSplit2, and
			// ChargeUpdate2 serves ChargeSplit.
			RegisterState("End", End, true, null, false);
		}

		public static String KindCode()
		{
			return "dornenor.entityAction.WeedKiller";
		}

		public override String Kind()
		{
			return KindCode();
		}

		private static void SetSpeedMult(Entity entity, float speed)
		{
			if (entity.PlayerEntityLogic != null)
			{
				// Non-player entities are skipped. The value is clamped to 0..1 before being
				// applied, so 1.5 becomes 1.
				speed = speed.Clamp(0f, 1f);
				entity.PlayerEntityLogic.VelocityMultiplier = speed;
			}
		}

		public override void Start(Entity entity, EntityUniverseFacade facade)
		{
			RunAnimation(entity, "dornenor.emote.Watering.charge", "Charge");
			SetSpeedMult(entity, Constants.WateringCanSpeed);
			entity.Logic.ActionFacade.SetActionCookie("charge", -1L);
			var item = entity.Inventory.ActiveItem().Item as WeedKiller;

			if (item == null)
			{
				Logger.WriteLine("Not holding a weedKiller during a weedKiller action");
				Cancel(entity);
			}
		}

		public void ChargeUpdate(Entity entity, EntityUniverseFacade facade)
		{
			var item = entity.Inventory.ActiveItem().Item as WeedKiller;

			if (item == null)
			{
				Logger.WriteLine("Not holding a weedKiller during a weedKiller action");
				Cancel(entity);
				return;
			}

			// KillWeeds runs before the release check, so the update that sees the control
			// released still applies one last pass.
			item.KillWeeds(entity, facade);

			if (!entity.Controller.ControlState(ControlAxis.Main).Down)
			{
				RunAnimation(entity, "dornenor.emote.Watering.end", "End");
			}
		}

		public void ChargeUpdate2(Entity entity, EntityUniverseFacade facade)
		{
			var item = entity.Inventory.ActiveItem().Item as WeedKiller;

			if (item == null)
			{
				Logger.WriteLine("Not holding a weedKiller during a weedKiller action");
				Cancel(entity);
				return;
			}

			item.KillWeeds(entity, facade);

			if (!entity.Controller.ControlState(ControlAxis.Main).Down)
			{
				// This update belongs to ChargeSplit, so a release during that state plays end2
				// instead of the usual end animation.
				RunAnimation(entity, "dornenor.emote.Watering.end2", "End");
			}
		}

		public void Charge(Entity entity, EntityUniverseFacade facade)
		{
			RunAnimation(entity, "dornenor.emote.Watering.chargeSplit", "ChargeSplit");
		}

		public void ChargeSplit(Entity entity, EntityUniverseFacade facade)
		{
			RunAnimation(entity, "dornenor.emote.Watering.chargeSplit2", "ChargeSplit2");
		}

		public void ChargeSplit2(Entity entity, EntityUniverseFacade facade)
		{
			RunAnimation(entity, "dornenor.emote.Watering.charge", "Charge");
		}

		/// <summary>
		/// The base cleanup runs first, then the slowdown from Start is undone, so a cancelled
		/// action leaves the player at full speed.
		/// </summary>
		protected override void OnCancel(Entity entity)
		{
			base.OnCancel(entity);
			SetSpeedMult(entity, 1f);
		}

		/// <summary>
		/// This restores the same speed as OnCancel and clears any queued follow-up action when the
		/// end animation completes.
		/// </summary>
		public void End(Entity entity, EntityUniverseFacade facade)
		{
			SetSpeedMult(entity, 1f);
			entity.Logic.ActionFacade.NoNextAction();
		}
	}
}
