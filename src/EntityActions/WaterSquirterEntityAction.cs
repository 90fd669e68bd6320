/*
 * Drives watering with a WateringCan. Start slows the player to WateringCanSpeed, sets the
 * "charge" cookie to -1 and calls StartWatering. Three charge states then cycle animations, Charge
 * to ChargeSplit to ChargeSplit2 and back. Their update callbacks water each update and move to
 * the end animation once Main is released. Both End and OnCancel restore the speed multiplier to
 * 1.
 */
using Plukit.Base;
using Dornenor.Core;
using Dornenor.Items.Farming.WateringCan;
using Dornenor.Logic;

namespace Dornenor.EntityActions
{
	internal sealed class WaterSquirterEntityAction : EntityActionDriver
	{
		public WaterSquirterEntityAction()
		{
			RegisterState("Charge", Charge, true, ChargeUpdate);
			// ChargeSplit uses ChargeUpdate2, whose body matches ChargeUpdate.
			RegisterState("ChargeSplit", ChargeSplit, true, ChargeUpdate2);
			RegisterState("ChargeSplit2", ChargeSplit2, true, ChargeUpdate);
			RegisterState("End", End, true);
		}

		public static string KindCode()
		{
			return "dornenor.entityAction.WaterSquirter";
		}

		public override string Kind()
		{
			return KindCode();
		}

		/// <summary>
		/// Only players are affected. The speed is clamped to 0–1, so 1.5 becomes 1 and -0.2
		/// becomes 0.
		/// </summary>
		private static void SetSpeedMult(Entity entity, float speed)
		{
			if (entity.PlayerEntityLogic != null)
			{
				speed = speed.Clamp(0f, 1f);
				entity.PlayerEntityLogic.VelocityMultiplier = speed;
			}
		}

		public override void Start(Entity entity, EntityUniverseFacade facade)
		{
			RunAnimation(entity, "dornenor.emote.DockItem.charge", "Charge");
			// The speed is reduced before the tool check. On the cancel path, OnCancel puts it
			// back to 1.
			SetSpeedMult(entity, Constants.WateringCanSpeed);
			// Unlike the manure and sponge actions, "charge" starts at -1 here.
			entity.Logic.ActionFacade.SetActionCookie("charge", -1L);

			var seeder = entity.Inventory.ActiveItem().Item as WateringCan;
			if (seeder == null)
			{
				Logger.WriteLine("Not holding a wateringcan during a wateringcan action");
				Cancel(entity);
				return;
			}

			seeder.StartWatering(entity);
		}

		public void ChargeUpdate(Entity entity, EntityUniverseFacade facade)
		{
			var tool = entity.Inventory.ActiveItem().Item as WateringCan;
			if (tool == null)
			{
				Logger.WriteLine("Not holding a WaterSquirter during a WaterSoaker action");
				Cancel(entity);
				return;
			}

			tool.Water(entity, facade);
			if (!entity.Controller.ControlState(ControlAxis.Main).Down)
			{
				RunAnimation(entity, "dornenor.emote.DockItem.end", "End");
			}
		}

		public void ChargeUpdate2(Entity entity, EntityUniverseFacade facade)
		{
			var tool = entity.Inventory.ActiveItem().Item as WateringCan;
			if (tool == null)
			{
				Logger.WriteLine("Not holding a WaterSquirter during a WaterSoaker action");
				Cancel(entity);
				return;
			}

			tool.Water(entity, facade);
			if (!entity.Controller.ControlState(ControlAxis.Main).Down)
			{
				RunAnimation(entity, "dornenor.emote.DockItem.end", "End");
			}
		}

		/// <summary>
		/// Charge, ChargeSplit and ChargeSplit2 only chain animations. The watering happens in the
		/// update callbacks.
		/// </summary>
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
			// End finishes via NoNextAction rather than OnCancel, so it restores the speed itself.
			SetSpeedMult(entity, 1f);
			entity.Logic.ActionFacade.NoNextAction();
		}
	}
}
