/*
 * Runs the hammer's charge-and-swing action. Start resets the cookies, slows the player and begins
 * charging. On release, ChargeUpdate computes the charge, checks the tiles the hammer would
 * affect, and applies the hit immediately, unlike the axe, which hits in a later state. SwingDown
 * and SwingUp then play out the rest of the swing and ease the speed reduction back toward normal
 * before "End".
 */
using Plukit.Base;
using Dornenor.Collections;
using Dornenor.Effects;
using Dornenor.Items;
using Dornenor.Items.Construction;
using Dornenor.Logic;
using Dornenor.Notifications;
using Dornenor.Particles;
using Dornenor.Player;
using Dornenor.Rendering;
using Dornenor.Tiles;
using Constants = Dornenor.Core.Constants;

namespace Dornenor.EntityActions {
	internal sealed class HammerEntityAction : ChargeableToolEntityActionBase {
		public HammerEntityAction() {
			RegisterState("SwingDown", SwingDown, false);
			RegisterState("SwingUp", SwingUp, true, EndUpdate);
		}

		public static string KindCode() {
			return "dornenor.entityAction.HammerSwing";
		}

		public override string Kind() {
			return KindCode();
		}

		public override ChargeableTool FetchTool(Entity entity) {
			HammerTool hammertool = entity.Inventory.ActiveItem().Item as HammerTool;
			if (hammertool == null) {
				Logger.WriteLine("Not holding a HammerTool during a HammerTool action");
				return null;
			}
			return hammertool;
		}

		protected override string FetchToolBaseName() {
			return "Hammer";
		}

		protected override string FetchToolSoundName() {
			return "item.Tool";
		}

		public override void ChargeUpdate(Entity entity, EntityUniverseFacade facade) {
			base.ChargeUpdate(entity, facade);
			PlayerEntityLogic playerLogic = entity.PlayerEntityLogic;
			// The tool is checked on every update, so switching items mid-charge cancels the
			// action.
			HammerTool hammertool = entity.Inventory.ActiveItem().Item as HammerTool;
			if (hammertool == null) {
				Logger.WriteLine("Not holding a HammerTool during a HammerTool action");
				Cancel(entity);
				return;
			}			if (entity.Controller.ControlState(ControlAxis.Main).UpClick) {
				Vector3I hitInformation;
				Vector3I hitLocation;
				if (playerLogic.LookingAtTile(out hitLocation, out hitInformation)) {
					
					int charge = AdjustCharge(entity, entity.Controller.ControlState(ControlAxis.Main), hammertool.MaxCharge());
					Vector3IMap<Tile> effectRegion = new Vector3IMap<Tile>();
					hammertool.GenerateEffectRegion(entity, hitLocation, hitInformation, playerLogic.TileCursorHitPoint(), entity.Physics.Position, facade, charge, effectRegion);
                    if (effectRegion.Count > 0)
				    {
						entity.Logic.ActionFacade.SetActionCookieVec3I("hitLocation", hitLocation);
						entity.Logic.ActionFacade.SetActionCookieVec3I("hitAdjacent", hitInformation);  
                        // The hit is applied at release, before the swing animation plays.
                        hammertool.Hit(entity, facade, charge);
                        // The charge is shifted up one and capped. Charge 0 plays "charge1",
                        // charge 2 plays "charge3", and charge 5 still plays "charge3".
                        RunAnimation(entity, "dornenor.emote.Hammer.charge" +  (charge + 1).Clamp(1, 3) + "SwingDown", "SwingDown");
                    }
                    else
				    {
                        RunAnimation(entity, "dornenor.emote.Hammer.end", "End");
                        if (playerLogic.ShowWrongToolNotifs) playerLogic.ShowFailNotification(facade, hitLocation, "dornenor.item.tool.Hammer");
				    }
				} else {
					RunAnimation(entity, "dornenor.emote.Hammer.end", "End");
				}
			} else	if (entity.Controller.ControlState(ControlAxis.Main).Down == false) {
				RunAnimation(entity, "dornenor.emote.Hammer.end", "End");
			}
		}

		public override void Start(Entity entity, EntityUniverseFacade facade) {
			// A set "canceled" cookie makes Start do nothing at all.
			if (entity.Logic.ActionFacade.GetActionCookie("canceled", false)) return;

			HammerTool hammerTool = entity.Inventory.ActiveItem().Item as HammerTool;
			if (hammerTool == null) {
				Cancel(entity);
				return;
			}

			// Movement is slowed by one stage's reduction factor while charging.
			SetSpeedMult(entity, 1 - Constants.ChargeableToolPerStageVelocityReductionFactor);
			SetIgnoreDrops(entity, true);
			
			// Tools with no charge stages go straight to a charge loop instead of the first charge
			// step.
			if (hammerTool.MaxCharge() <= 0) {
				RunAnimation(entity, "dornenor.emote." + FetchToolBaseName() + ".chargeLoop0", "ChargeLoop");
			} else {
				RunAnimation(entity, "dornenor.emote." + FetchToolBaseName() + ".charge1", "Charge1");
			}

			// Clears the previous swing's target and charge so this swing starts from nothing.
			entity.Logic.ActionFacade.DeleteActionCookie("hitLocation");
			entity.Logic.ActionFacade.DeleteActionCookie("hitAdjacent");
			entity.Logic.ActionFacade.SetActionCookie("charge", 0L);
			hammerTool.ShowTilePlacementPreview = true;
			
		}

		public void SwingDown(Entity entity, EntityUniverseFacade facade) {
			int charge = (int)entity.Logic.ActionFacade.GetActionCookie("charge", 0L);
			float speedMult = GetSpeedMult(entity);
			// Moves the speed multiplier halfway back to 1, for example from 0.6 to 0.8. A
			// negative multiplier is left unchanged.
			if (speedMult >= 0f) {
				SetSpeedMult(entity, speedMult + (1f - speedMult) / 2f);
			}
			RunAnimation(entity, "dornenor.emote.Hammer.charge" + charge.Clamp(1, 3) + "SwingUp", "SwingUp");
		}

		public void SwingUp(Entity entity, EntityUniverseFacade facade) {
			RunAnimation(entity, "dornenor.emote.Hammer.end", "End");
		}
	}
}
