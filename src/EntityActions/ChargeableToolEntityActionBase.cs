/*
 * Drives a hold-to-charge tool use as a chain of named states. Each state method plays an emote
 * and passes the name of the state to run next, so Start leads through Charge1, Charge2 and
 * Charge3 into a repeating ChargeLoop, capped by the tool's MaxCharge. Progress is kept in action
 * cookies on the entity rather than in fields: "charge" holds the stage reached, "canceled" is set
 * by an alt press, and the hit cookies are cleared at each start. Each stage lowers the movement
 * multiplier further, and OnCancel, which End also reaches, restores speed, drop pickup and the
 * cookies.
 */
using Plukit.Base;
using Dornenor.Core;
using Dornenor.Effects;
using Dornenor.Items;
using Dornenor.Logic;
using Dornenor.Player;

namespace Dornenor.EntityActions
{
	internal abstract class ChargeableToolEntityActionBase : EntityActionDriver {
		/// <summary>
		/// Returns null when the active item is not the matching tool; Start, Hit and OnCancel
		/// check for null and cancel or stop early.
		/// </summary>
		public abstract ChargeableTool FetchTool(Entity entity);
		/// <summary>
		/// Spliced into every emote code as dornenor.emote.&lt;name&gt;.&lt;suffix&gt;, so a
		/// subclass returning Shovel plays dornenor.emote.Shovel.charge1,
		/// dornenor.emote.Shovel.chargeLoop2 and so on.
		/// </summary>
		protected abstract string FetchToolBaseName();

		protected ChargeableToolEntityActionBase() {
			this.RegisterState("Start", this.Start, true, this.ChargeUpdate);
			this.RegisterState("Charge1", this.Charge1, true, this.ChargeUpdate);
			this.RegisterState("Charge2", this.Charge2, true, this.ChargeUpdate);
			this.RegisterState("Charge3", this.Charge3, true, this.ChargeUpdate);
			this.RegisterState("ChargeLoop", this.ChargeLoop, true, this.ChargeUpdate);
			this.RegisterState("Hit", this.Hit);
			this.RegisterState("End", this.End, true, this.EndUpdate);
		}

		/// <summary>
		/// While the end emote plays, holding main without alt calls Start again, so keeping the
		/// button down chains straight into a new charge. Start refuses while the canceled cookie
		/// is set, and ChargeUpdate clears that cookie only on an update where main is up.
		/// </summary>
		protected virtual void EndUpdate(Entity entity, EntityUniverseFacade facade) {
			if(!entity.Controller.ControlState(ControlAxis.Main).Down) {
				return;
			}
			if(!entity.Controller.ControlState(ControlAxis.Alt).Down) {
				this.Start(entity, facade);
			}
		}

		protected virtual string FetchToolSoundName() {
			return null;
		}

		public override void Start(Entity entity, EntityUniverseFacade facade) {

			if(this.IsCancelled(entity)) {
				return;
			}

			var implement = this.FetchTool(entity);

			if(implement == null) {
				this.Cancel(entity);
				return;
			}

			SetIgnoreDrops(entity, true);
			SetSpeedMult(entity, 1f - Constants.ChargeableToolPerStageVelocityReductionFactor);

			if(implement.MaxCharge() > 0) {
				this.RunAnimation(entity, "dornenor.emote." + this.FetchToolBaseName() + ".charge1", "Charge1");
			} else {
				this.RunAnimation(entity, "dornenor.emote." + this.FetchToolBaseName() + ".chargeLoop0", "ChargeLoop");
			}

			entity.Logic.ActionFacade.DeleteActionCookie("hitLocation");
			entity.Logic.ActionFacade.DeleteActionCookie("hitAdjacent");
			entity.Logic.ActionFacade.SetActionCookie("charge", 0L);
			implement.ShowTilePlacementPreview = true;

		}

		protected static void SetIgnoreDrops(Entity entity, bool value) {
			if(entity.PlayerEntityLogic != null) {
				entity.PlayerEntityLogic.IgnoreDroppedItemEntities = value;
			}
		}

		protected static void SetSpeedMult(Entity entity, float speed) {
			if(entity.PlayerEntityLogic != null) {
				// Clamped to 0..1 so large stage counts cannot reverse movement: with a factor of
				// 0.3, Charge3 asks for 1 - 4 * 0.3 = -0.2 and gets 0.
				speed = speed.Clamp(0.0f, 1.0f);
				entity.PlayerEntityLogic.VelocityMultiplier = speed;
			}
		}

		protected static float GetSpeedMult(Entity entity) {
			if(entity.PlayerEntityLogic != null) {
				return entity.PlayerEntityLogic.VelocityMultiplier;
			}
			//Not exact but should be fine for our purposes since the player should always be a player.
			return -1.0f;
		}

		/// <summary>
		/// Runs when the charge1 emote finishes. It records stage 1 and slows the player by two
		/// reduction factors. It moves on to Charge2 only if the tool allows at least two stages;
		/// otherwise it loops on chargeLoop1.
		/// </summary>
		public void Charge1(Entity entity, EntityUniverseFacade facade) {
			entity.Logic.ActionFacade.SetActionCookie("charge", 1L);
			SetSpeedMult(entity, 1f - Constants.ChargeableToolPerStageVelocityReductionFactor * 2);
			entity.Achievements.RegisterMiscAchievement("charge");
			string soundName = this.FetchToolSoundName();

			if(!string.IsNullOrEmpty(soundName)) {
				BaseEffects.PlaySound(entity, "dornenor.sounds." + soundName + ".charge1");
			}

			if(this.FetchTool(entity).MaxCharge() >= 2) {
				this.RunAnimation(entity, "dornenor.emote." + this.FetchToolBaseName() + ".charge2", "Charge2");
			} else {
				this.RunAnimation(entity, "dornenor.emote." + this.FetchToolBaseName() + ".chargeLoop1", "ChargeLoop");
			}
		}

		public void Charge2(Entity entity, EntityUniverseFacade facade) {
			entity.Logic.ActionFacade.SetActionCookie("charge", 2L);
			SetSpeedMult(entity, 1f - Constants.ChargeableToolPerStageVelocityReductionFactor * 3);

			string soundName = this.FetchToolSoundName();

			if(!string.IsNullOrEmpty(soundName)) {
				BaseEffects.PlaySound(entity, "dornenor.sounds." + soundName + ".charge2");
			}

			if(this.FetchTool(entity).MaxCharge() >= 3) {
				this.RunAnimation(entity, "dornenor.emote." + this.FetchToolBaseName() + ".charge3", "Charge3");
			} else { 
				this.RunAnimation(entity, "dornenor.emote." + this.FetchToolBaseName() + ".chargeLoop2", "ChargeLoop");
			}
		}

		public void Charge3(Entity entity, EntityUniverseFacade facade) {
			entity.Logic.ActionFacade.SetActionCookie("charge", 3L);
			SetSpeedMult(entity, 1f - Constants.ChargeableToolPerStageVelocityReductionFactor * 4);

			string soundName = this.FetchToolSoundName();

			if(!string.IsNullOrEmpty(soundName)) {
				BaseEffects.PlaySound(entity, "dornenor.sounds." + soundName + ".charge3");
			}

			entity.Achievements.RegisterMiscAchievement("chargeMax");

			this.RunAnimation(entity, "dornenor.emote." + this.FetchToolBaseName() + ".chargeLoop3", "ChargeLoop");
		}

		public void ChargeLoop(Entity entity, EntityUniverseFacade facade) {
			// Picks chargeLoop0 to chargeLoop3 from the stored stage and names itself as the next
			// state, so the emote repeats until ChargeUpdate switches to End.
			long loop = entity.Logic.ActionFacade.GetActionCookie("charge", 0L);
			this.RunAnimation(entity, "dornenor.emote." + this.FetchToolBaseName() + ".chargeLoop" + loop, "ChargeLoop");
		}

		public virtual void ChargeUpdate(Entity entity, EntityUniverseFacade facade) {
			ControlState altControlState = entity.Controller.ControlState(ControlAxis.Alt);
			ControlState mainControlState = entity.Controller.ControlState(ControlAxis.Main);

			// An alt press aborts into the end emote and sets canceled. The flag is cleared only
			// once main is up, which keeps a still-held main button from restarting the charge
			// through EndUpdate.
			if(altControlState.Down) {
				this.RunAnimation(entity, "dornenor.emote." + this.FetchToolBaseName() + ".end", "End");
				entity.Logic.ActionFacade.SetActionCookie("canceled", true);
			} else if(!mainControlState.Down && entity.Logic.ActionFacade.GetActionCookie("canceled", false)) {
				entity.Logic.ActionFacade.SetActionCookie("canceled", false);
			}

		}

		protected override void OnCancel(Entity entity) {
			base.OnCancel(entity);

			SetSpeedMult(entity, 1.0f);
			SetIgnoreDrops(entity, false);

			// Speed and drop pickup are restored before this lookup, so they come back even after
			// the player switches items. The cookies and the preview are reset only while the tool
			// is still held.
			ChargeableTool implement = this.FetchTool(entity);
			if(implement == null) {
				return;
			}

			entity.Logic.ActionFacade.DeleteActionCookie("hitLocation");
			entity.Logic.ActionFacade.DeleteActionCookie("hitAdjacent");
			entity.Logic.ActionFacade.SetActionCookie("charge", -1L);
			entity.Logic.ActionFacade.SetActionCookie("canceled", false);
			implement.ShowTilePlacementPreview = false;
			entity.Logic.ActionFacade.NoNextAction();
		}

		public virtual void Hit(Entity entity, EntityUniverseFacade facade) {
			ChargeableTool implement = this.FetchTool(entity);

			if(implement == null) {
				this.Cancel(entity);
				return;
			}

			// Bounded by what the tool supports: a cookie of 3 with MaxCharge 2 hits at 2, and the
			// -1 left by OnCancel hits at 0.
			int charge = (int)(entity.Logic.ActionFacade.GetActionCookie("charge", 0L).Clamp(0L, implement.MaxCharge()));
			implement.Hit(entity, facade, charge);
			this.RunAnimation(entity, "dornenor.emote." + this.FetchToolBaseName() + ".end", "End");
		}

		public virtual void End(Entity entity, EntityUniverseFacade facade) {
			this.OnCancel(entity);
		}

		/// <summary>
		/// Checks the stage claimed by the charge cookie against how long main was actually held.
		/// It walks the charge animations in order and stops at the first one the remaining time
		/// cannot cover, then writes the result back to the cookie and returns it.
		/// </summary>
		protected int AdjustCharge(Entity entity, ControlState controlState, int maxChargeLevel) {
			long timestepDifference;

			// On release the full press length is used, and while main is held the time so far.
			// With neither, 0 is used, which cuts the claim to 0 unless the first animation fits
			// within the grace.
			if(controlState.UpClick) {
				timestepDifference = controlState.UpTimestep - controlState.DownTimestep;
			} else if(controlState.Down) {
				timestepDifference = entity.Step - controlState.DownTimestep;
			} else {
				timestepDifference = 0L;
			}

			int maxCharge = (int)entity.Logic.ActionFacade.GetActionCookie("charge", 0L).Clamp(0, maxChargeLevel);

			if(maxCharge > 0) {
				for(int i = 1; i <= maxCharge; ++i) {
					if(i > maxChargeLevel) {
						break;
					}

					long animationDuration = this.AnimationDuration(entity, "dornenor.emote." + this.FetchToolBaseName() + ".charge" + i);

					// Example: cookie 3, each charge animation 10 steps, grace 2, held 25. Stage 1
					// leaves 15 and stage 2 leaves 5; then 5 + 2 < 10, so the result is capped at
					// 2.
					if(timestepDifference + Constants.ChargeGrace < animationDuration) {
						Logger.WriteLine("Clamping tool charge to" + (i - 1) + "because click duration is shorter than serverside charge animation, likely lag issue.");

						maxCharge = i - 1;
						break;
					}

					timestepDifference -= animationDuration;
				}
			}

			entity.Logic.ActionFacade.SetActionCookie("charge", (long)maxCharge);
			return maxCharge;
		}

		public bool HasCharge(Entity entity) {
			return entity.Logic.ActionFacade.GetActionCookie("charge", 0L) > 0L;
		}

		public bool IsCancelled(Entity entity) {
			return entity.Logic.ActionFacade.GetActionCookie("canceled", false);
		}
	}
}
