/*
 * Runs the watering-can action: the player slows down, and while the main control stays held the
 * can waters on each update. Three charge states loop from Charge to ChargeSplit to ChargeSplit2
 * and back by chaining animations. Each state has an update callback that waters and, once the
 * control is released, plays an end animation leading to End. End and OnCancel both put the speed
 * multiplier back to 1.
 */
using Plukit.Base;
using Dornenor.Core;
using Dornenor.Effects;
using Dornenor.Items.Farming.WateringCan;
using Dornenor.Logic;

namespace Dornenor.EntityActions{
	
	internal sealed class WateringCanEntityAction : EntityActionDriver {
		
		public WateringCanEntityAction() {
			// ChargeSplit uses ChargeUpdate2 so its release plays the "end2" animation; the other
			// two charge states use ChargeUpdate and play "end".
			RegisterState("Charge", Charge, true, ChargeUpdate);
			RegisterState("ChargeSplit", ChargeSplit, true, ChargeUpdate2);
			RegisterState("ChargeSplit2", ChargeSplit2, true, ChargeUpdate);
			RegisterState("End", End, true);
		}
		
		public new static string KindCode() {
			return "dornenor.entityAction.WateringCan";
		}
		
		public override string Kind() {
			return KindCode();
		}
		
		private static void SetSpeedMult(Entity entity, float speed) {
			if(entity.PlayerEntityLogic != null) {
				// Clamped to 0..1, so the multiplier can only slow the player: 1.5 becomes 1 and
				// -0.2 becomes 0. Non-player entities are left untouched.
				speed = speed.Clamp(0f, 1f);
				entity.PlayerEntityLogic.VelocityMultiplier = speed;
			}
		}
		
		public override void Start(Entity entity, EntityUniverseFacade facade) {
			RunAnimation(entity, "dornenor.emote.Watering.charge", "Charge");
			SetSpeedMult(entity, Constants.WateringCanSpeed);
			entity.Logic.ActionFacade.SetActionCookie("charge", -1L);
			// Checked after the animation and slowdown have already started; without a can the
			// action logs and cancels.
			var wateringCan = entity.Inventory.ActiveItem().Item as WateringCan;
			if(wateringCan == null) {
				Logger.WriteLine("Not holding a wateringcan during a wateringcan action");
				Cancel(entity);
				return;
			}
			wateringCan.StartWatering(entity);
		}
		
		public void ChargeUpdate(Entity entity, EntityUniverseFacade facade) {
			var wateringCan = entity.Inventory.ActiveItem().Item as WateringCan;
			if(wateringCan == null) {
				Logger.WriteLine("Not holding a wateringcan during a wateringcan action");
				Cancel(entity);
				return;
			}
			wateringCan.Water(entity, facade);
			// Releasing the main control ends the loop: the end animation leads to End, which
			// restores full speed.
			if(!entity.Controller.ControlState(ControlAxis.Main).Down) {
				RunAnimation(entity, "dornenor.emote.Watering.end", "End");
			}
		}
		
		public void ChargeUpdate2(Entity entity, EntityUniverseFacade facade) {
			var wateringCan = entity.Inventory.ActiveItem().Item as WateringCan;
			if(wateringCan == null) {
				Logger.WriteLine("Not holding a wateringcan during a wateringcan action");
				Cancel(entity);
				return;
			}
			wateringCan.Water(entity, facade);
			if(!entity.Controller.ControlState(ControlAxis.Main).Down) {
				RunAnimation(entity, "dornenor.emote.Watering.end2", "End");
			}
		}
		
		public void Charge(Entity entity, EntityUniverseFacade facade) {
			RunAnimation(entity, "dornenor.emote.Watering.chargeSplit", "ChargeSplit");
		}
		
		public void ChargeSplit(Entity entity, EntityUniverseFacade facade) {
			RunAnimation(entity, "dornenor.emote.Watering.chargeSplit2", "ChargeSplit2");
		}
		
		public void ChargeSplit2(Entity entity, EntityUniverseFacade facade) {
			RunAnimation(entity, "dornenor.emote.Watering.charge", "Charge");
		}
		
		protected override void OnCancel(Entity entity) {
			base.OnCancel(entity);
			SetSpeedMult(entity, 1f);
		}
		
		public void End(Entity entity, EntityUniverseFacade facade) {
			SetSpeedMult(entity, 1f);
			entity.Logic.ActionFacade.NoNextAction();
		}
	}
}
