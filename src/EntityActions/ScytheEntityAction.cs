/*
 * Binds the charge state machine to the scythe and commits the swing itself when main is released,
 * instead of going through the Hit state. Start enters BeginCharge via the start emote. On
 * release, ChargeUpdate checks the charge against hold time, builds the affected tile region and
 * swings only when that region is non-empty. SwingDown and SwingUp then play out before End.
 */
using Plukit.Base;
using Dornenor.Collections;
using Dornenor.Core;
using Dornenor.Items;
using Dornenor.Items.Harvesting.Scythe;
using Dornenor.Logic;
using Dornenor.Player;
using Dornenor.Tiles;

namespace Dornenor.EntityActions
{
	internal sealed class ScytheEntityAction : ChargeableToolEntityActionBase {
		public ScytheEntityAction() {
			this.RegisterState("BeginCharge", this.BeginCharge, true, this.ChargeUpdate);
			this.RegisterState("SwingDown", this.SwingDown);
			this.RegisterState("SwingUp", this.SwingUp, true, this.EndUpdate);
		}

		public static string KindCode() {
			return "dornenor.entityAction.Scythe";
		}

		public override string Kind() {
			return KindCode();
		}

		/// <summary>
		/// Logs the active item's code when it is not a scythe, then returns null for the base
		/// class checks.
		/// </summary>
		public override ChargeableTool FetchTool(Entity entity) {
			ScytheTool scytheTool = entity.Inventory.ActiveItem().Item as ScytheTool;

			if(scytheTool == null) {
				Logger.WriteLine("Not holding an Scythe during a Scythe action, FetchTool: " + entity.Inventory.ActiveItem().Item.Configuration.Code);
				return null;
			}

			return scytheTool;
		}

		protected override string FetchToolBaseName() {
			return "Scythe";
		}

		protected override string FetchToolSoundName() {
			return "item.Tool";
		}

		public override void ChargeUpdate(Entity entity, EntityUniverseFacade facade) {

			base.ChargeUpdate(entity, facade);
			PlayerEntityLogic playerEntityLogic = entity.PlayerEntityLogic;
			ScytheTool scytheTool = entity.Inventory.ActiveItem().Item as ScytheTool;

			if(scytheTool == null || playerEntityLogic == null) {
				Logger.WriteLine("Not holding a Shovel during a Shovel action or no player entity");
				this.Cancel(entity);
				return;
			}

			// Only a release on this update commits the swing. AdjustCharge first cuts the claimed
			// stage back to what the hold time supports, and that value sizes both the effect
			// region and the hit.
			if(entity.Controller.ControlState(ControlAxis.Main).UpClick) {
				Vector3I lookAtAdjacent;
				Vector3I lookAt;

				if(playerEntityLogic.LookingAtTile(out lookAt, out lookAtAdjacent)) {
					int charge = this.AdjustCharge(entity, entity.Controller.ControlState(ControlAxis.Main), scytheTool.MaxCharge());
					Vector3IMap<Tile> map = new Vector3IMap<Tile>();
					scytheTool.GenerateEffectRegion(entity, lookAt, lookAtAdjacent, playerEntityLogic.TileCursorHitPoint(), entity.Physics.Position, facade, charge, map);

					// An empty region means nothing the scythe can affect, so no hit is made; the
					// fail notice shows only when the player has wrong-tool notices enabled.
					if(map.Count > 0) {
						entity.Logic.ActionFacade.SetActionCookieVec3I("hitLocation", lookAt);
						entity.Logic.ActionFacade.SetActionCookieVec3I("hitAdjacent", lookAtAdjacent);
						scytheTool.Hit(entity, facade, charge);
						// Swing emotes exist for stages 1 to 3, so a charge of 0 plays
						// charge1SwingDown and a charge above 3 plays charge3SwingDown.
						this.RunAnimation(entity, "dornenor.emote.Scythe.charge" + charge.Clamp(1, 3) + "SwingDown", "SwingDown");
					} else {
						this.RunAnimation(entity, "dornenor.emote.Scythe.end", "End");
						if(playerEntityLogic.ShowWrongToolNotifs) {
							playerEntityLogic.ShowFailNotification(facade, lookAt, "dornenor.item.tool.Scythe");
						}
					}
				} else {
					this.RunAnimation(entity, "dornenor.emote.Scythe.end", "End");
				}
			} else if(!entity.Controller.ControlState(ControlAxis.Main).Down) {
				this.RunAnimation(entity, "dornenor.emote.Scythe.end", "End");
			}
		}

		public override void Start(Entity entity, EntityUniverseFacade facade) {

			if(entity.Logic.ActionFacade.GetActionCookie("canceled", false)) {
				return;
			}

			ScytheTool implement = (entity.Inventory.ActiveItem().Item as ScytheTool);

			if(implement == null) {
				Logger.WriteLine("Not holding an scythe during a Scythe action, Start: " + entity.Inventory.ActiveItem().Item.Configuration.Code);
				this.Cancel(entity);
			} else {
				SetSpeedMult(entity, 1f - Constants.ChargeableToolPerStageVelocityReductionFactor);
				SetIgnoreDrops(entity, true);

				this.RunAnimation(entity, "dornenor.emote.Scythe.start", "BeginCharge");

				entity.Logic.ActionFacade.DeleteActionCookie("hitLocation");
				entity.Logic.ActionFacade.DeleteActionCookie("hitAdjacent");
				entity.Logic.ActionFacade.SetActionCookie("charge", 0L);
				implement.ShowTilePlacementPreview = true;
			}
		}

		/// <summary>
		/// Resets the stage and goes straight to Charge1 without checking MaxCharge.
		/// </summary>
		public void BeginCharge(Entity entity, EntityUniverseFacade facade) {
			entity.Logic.ActionFacade.SetActionCookie("charge", 0L);

			this.RunAnimation(entity, "dornenor.emote." + this.FetchToolBaseName() + ".charge1", "Charge1");
		}
		public void SwingDown(Entity entity, EntityUniverseFacade facade) {
			int state = (int)entity.Logic.ActionFacade.GetActionCookie("charge", 0L);
			// Gives back half of the lost speed for the follow-through: 0.6 becomes 0.6 + 0.4 / 2
			// = 0.8. A negative reading means no player logic, so nothing is set.
			float speed = GetSpeedMult(entity);
			if(speed >= 0) {
				SetSpeedMult(entity, speed + (1f - speed) / 2f);
			}
			this.RunAnimation(entity, "dornenor.emote.Scythe.charge" + state.Clamp(1, 3) + "SwingUp", "SwingUp");
		}

		public void SwingUp(Entity entity, EntityUniverseFacade facade) {
			this.RunAnimation(entity, "dornenor.emote.Scythe.end", "End");
		}
	}
}
