/*
 * Runs the axe's charge-and-swing action for a player. ChargeUpdate waits for the main button to
 * be released. It then asks the held AxeTool for the tiles the swing would affect, and stores the
 * targeted tile in action cookies. Hit later reads the "charge" cookie and applies the tool's hit.
 * The state name passed with each animation selects the next registered step. Every path that
 * finds no target or no button held ends in the "End" state.
 */
using Plukit.Base;
using Dornenor.Collections;
using Dornenor.Effects;
using Dornenor.Items;
using Dornenor.Items.Harvesting.Axe;
using Dornenor.Logic;
using Dornenor.Notifications;
using Dornenor.Particles;
using Dornenor.Player;
using Dornenor.Rendering;
using Dornenor.Tiles;
using Constants = Dornenor.Core.Constants;

namespace Dornenor.EntityActions {
	internal sealed class AxeEntityAction : ChargeableToolEntityActionBase {
		public AxeEntityAction() {
			RegisterState("Recovery", Recovery, false, EndUpdate);
		}

		public static string KindCode() {
			return "dornenor.entityAction.AxeSwing";
		}

		public override string Kind() {
			return KindCode();
		}

		/// <summary>
		/// Returns null when the active item is not an AxeTool, so callers must check the result
		/// and cancel.
		/// </summary>
		public override ChargeableTool FetchTool(Entity entity) {
			var axeTool = entity.Inventory.ActiveItem().Item as AxeTool;
			if (axeTool == null) {
				Logger.WriteLine("Not holding an axeTool during a axeTool action");
				return null;
			}
			return axeTool;
		}

		protected override string FetchToolBaseName() {
			return "Axe";
		}

		protected override string FetchToolSoundName() {
			return "item.Tool";
		}

		private void Recovery(Entity entity, EntityUniverseFacade facade) {
			RunAnimation(entity, "dornenor.emote.Axe.end", "End");
		}

		public override void Hit(Entity entity, EntityUniverseFacade facade) {
			var axeTool = FetchTool(entity);
			if (axeTool == null) {
				Cancel(entity);
				return;
			}

			// The stored charge is clamped before the int cast. A cookie of 7 with MaxCharge 3
			// gives 3, and a negative value gives 0.
			var charge = (int)entity.Logic.ActionFacade.GetActionCookie("charge", 0L).Clamp(0L, (long)axeTool.MaxCharge());

			axeTool.Hit(entity, facade, charge);
			RunAnimation(entity, "dornenor.emote." + FetchToolBaseName() + ".recovery", "Recovery");
		}

		public override void ChargeUpdate(Entity entity, EntityUniverseFacade facade) {
			base.ChargeUpdate(entity, facade);
			// UpClick marks the release of a held charge. That release is the only point at which
			// a swing is committed.
			if (entity.Controller.ControlState(ControlAxis.Main).UpClick) {
				PlayerEntityLogic playerLogic = entity.PlayerEntityLogic;

				var axeTool = entity.Inventory.ActiveItem().Item as AxeTool;
				if (axeTool == null || playerLogic == null) {
					Logger.WriteLine("Not holding a axe during a axe action or no player entity");
					Cancel(entity);
					return;
				}

				Vector3I hitInformation;
				Vector3I hitLocation;
				if (playerLogic.LookingAtTile(out hitLocation, out hitInformation)) {
					var maxCharge = axeTool.MaxCharge();
					// The swing animation name uses the charge clamped to at least 1. A charge of
					// 0 with MaxCharge 3 plays "charge1Swing".
					var charge = AdjustCharge(entity, entity.Controller.ControlState(ControlAxis.Main), maxCharge);
					var effectRegion = new Vector3IMap<Tile>();
					axeTool.GenerateEffectRegion(entity, hitLocation, hitInformation, playerLogic.TileCursorHitPoint(), entity.Physics.Position, facade, charge, effectRegion);
                    // An empty effect region means the axe can affect nothing at this target, so
                    // the swing is replaced by the end animation and an optional wrong-tool
                    // notice.
                    if (effectRegion.Count > 0)
				    {
						entity.Logic.ActionFacade.SetActionCookieVec3I("hitLocation", hitLocation);
						entity.Logic.ActionFacade.SetActionCookieVec3I("hitAdjacent", hitInformation);
					    RunAnimation(entity, "dornenor.emote.Axe.charge" + charge.Clamp(1, maxCharge) + "Swing", "Hit");
                    }
                    else
				    {
                        RunAnimation(entity, "dornenor.emote.Axe.end", "End");
                        if (playerLogic.ShowWrongToolNotifs) playerLogic.ShowFailNotification(facade, hitLocation, "dornenor.item.tool.Axe");
				    }
				} else {
					RunAnimation(entity, "dornenor.emote.Axe.end", "End");
				}
			} else if (entity.Controller.ControlState(ControlAxis.Main).Down == false) {
				RunAnimation(entity, "dornenor.emote.Axe.end", "End");
			}
		}
	}
}
