/*
 * Binds the charge state machine to the shovel, following the same release-driven flow as the
 * scythe action. The start emote leads to BeginCharge, and ChargeUpdate commits a dig when main is
 * released if the checked charge yields a non-empty tile region. SwingDown and SwingUp then play
 * out before End. Unlike the scythe, BeginCharge handles a tool with no charge stages.
 */
using Plukit.Base;
using Dornenor.Collections;
using Dornenor.Core;
using Dornenor.Items;
using Dornenor.Logic;
using Dornenor.Player;
using Dornenor.Tiles;

namespace Dornenor.EntityActions
{
	internal sealed class ShovelEntityAction : ChargeableToolEntityActionBase {
		public ShovelEntityAction() {
			this.RegisterState("BeginCharge", this.BeginCharge, true, this.ChargeUpdate);
			this.RegisterState("SwingDown", this.SwingDown);
			this.RegisterState("SwingUp", this.SwingUp, true, this.EndUpdate);
		}

		public static string KindCode() {
			return "dornenor.entityAction.Shovel";
		}

		public override string Kind() {
			return KindCode();
		}

		/// <summary>
		/// Returns null for any other active item so the base class can stop.
		/// </summary>
		public override ChargeableTool FetchTool(Entity entity) {
			ShovelTool shovelTool = entity.Inventory.ActiveItem().Item as ShovelTool;

			if(shovelTool == null) {
				Logger.WriteLine("Not holding an ShovelTool during a ShovelTool action");
				return null;
			}

			return shovelTool;
		}

		protected override string FetchToolBaseName() {
			return "Shovel";
		}

		protected override string FetchToolSoundName() {
			return "item.Tool";
		}

		public override void ChargeUpdate(Entity entity, EntityUniverseFacade facade) {
			base.ChargeUpdate(entity, facade);

			PlayerEntityLogic playerEntityLogic = entity.PlayerEntityLogic;

			ShovelTool shovelTool = entity.Inventory.ActiveItem().Item as ShovelTool;

			if(shovelTool == null) {
				Logger.WriteLine("Not holding a ShovelTool during a ShovelTool action");
				this.Cancel(entity);
				return;
			}

			// AdjustCharge trims the claimed stage to the hold time before the region is
			// generated, so the dig size, the hit and the swing emote all use the same checked
			// value.
			if(entity.Controller.ControlState(ControlAxis.Main).UpClick) {
				Vector3I lookAtAdjacent;
				Vector3I lookAt;

				if(playerEntityLogic.LookingAtTile(out lookAt, out lookAtAdjacent)) {
					int charge = this.AdjustCharge(entity, entity.Controller.ControlState(ControlAxis.Main), shovelTool.MaxCharge());
					Vector3IMap<Tile> map = new Vector3IMap<Tile>();
					shovelTool.GenerateEffectRegion(entity, lookAt, lookAtAdjacent, playerEntityLogic.TileCursorHitPoint(), entity.Physics.Position, facade, charge, map);

					// Only a non-empty region records the hit cookies and calls Hit. Otherwise the
					// end emote plays, and the fail notice depends on the player's setting.
					if(map.Count > 0) {
						entity.Logic.ActionFacade.SetActionCookieVec3I("hitLocation", lookAt);
						entity.Logic.ActionFacade.SetActionCookieVec3I("hitAdjacent", lookAtAdjacent);
						shovelTool.Hit(entity, facade, charge);
						this.RunAnimation(entity, "dornenor.emote.Shovel.charge" + charge.Clamp(1, 3) + "SwingDown", "SwingDown");
					} else {
						this.RunAnimation(entity, "dornenor.emote.Shovel.end", "End");
						if(playerEntityLogic.ShowWrongToolNotifs) {
							playerEntityLogic.ShowFailNotification(facade, lookAt, "dornenor.item.tool.Shovel");
						}
					}
				} else {
					this.RunAnimation(entity, "dornenor.emote.Shovel.end", "End");
				}
			} else if(!entity.Controller.ControlState(ControlAxis.Main).Down) {
				this.RunAnimation(entity, "dornenor.emote.Shovel.end", "End");
			}
		}

		public override void Start(Entity entity, EntityUniverseFacade facade) {

			if(entity.Logic.ActionFacade.GetActionCookie("canceled", false)) {
				return;
			}

			ShovelTool implement = (entity.Inventory.ActiveItem().Item as ShovelTool);

			if(implement == null) {
				this.Cancel(entity);
			} else {
				SetSpeedMult(entity, 1f - Constants.ChargeableToolPerStageVelocityReductionFactor);
				SetIgnoreDrops(entity, true);

				this.RunAnimation(entity, "dornenor.emote.Shovel.start", "BeginCharge");

				entity.Logic.ActionFacade.DeleteActionCookie("hitLocation");
				entity.Logic.ActionFacade.DeleteActionCookie("hitAdjacent");
				entity.Logic.ActionFacade.SetActionCookie("charge", 0L);
				implement.ShowTilePlacementPreview = true;
			}
		}

		public void BeginCharge(Entity entity, EntityUniverseFacade facade) {
			entity.Logic.ActionFacade.SetActionCookie("charge", 0L);

			ShovelTool shovelTool = (entity.Inventory.ActiveItem().Item as ShovelTool);

			if(shovelTool == null) {
				this.Cancel(entity);
			} else {
				// A shovel with no charge stages loops on chargeLoop0 instead of entering Charge1,
				// as the base Start does.
				if(shovelTool.MaxCharge() <= 0) {
					this.RunAnimation(entity, "dornenor.emote." + this.FetchToolBaseName() + ".chargeLoop0", "ChargeLoop");
				} else {
					this.RunAnimation(entity, "dornenor.emote." + this.FetchToolBaseName() + ".charge1", "Charge1");
				}
			}
		}
		public void SwingDown(Entity entity, EntityUniverseFacade facade) {
			int state = (int)entity.Logic.ActionFacade.GetActionCookie("charge", 0L);
			float speed = GetSpeedMult(entity);
			if(speed >= 0) {
				// Restores half the remaining slowdown: 0.7 becomes 0.7 + 0.3 / 2 = 0.85.
				SetSpeedMult(entity, speed + (1f - speed) / 2f);
			}
			// Clamped to 0..3 here, so a charge of 0 plays charge0SwingUp even though the release
			// path played charge1SwingDown.
			this.RunAnimation(entity, "dornenor.emote.Shovel.charge" + state.Clamp(0, 3) + "SwingUp", "SwingUp");
		}

		public void SwingUp(Entity entity, EntityUniverseFacade facade) {
			this.RunAnimation(entity, "dornenor.emote.Shovel.end", "End");
		}
	}
}
