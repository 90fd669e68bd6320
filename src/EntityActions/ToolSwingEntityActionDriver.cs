/*
 * Abstract base for tool swings that runs the same Begin, Charge, Hit and End chain as
 * SwingEntityActionDriver. Instead of a subclass hook, it passes the charge to the held
 * ISwingableItem's Hit. Start is sealed, so every subclass resets charge to 0 and plays the
 * group's begin animation. Charge and Hit both cancel if the active item is no longer swingable.
 */
using Plukit.Base;
using Dornenor.Items;
using Dornenor.Logic;

namespace Dornenor.EntityActions {
	public abstract class ToolSwingEntityActionDriver : EntityActionDriver {
		private readonly string _kind;
		private readonly string _animationGroup;

		protected ToolSwingEntityActionDriver(string kind, string animationGroup) {
			_kind = kind;
			RegisterState("Begin", Charge);
			RegisterState("Charge", Charge);
			RegisterState("Hit", Hit);
			RegisterState("End", End);
			_animationGroup = animationGroup;
		}

		public sealed override string Kind() {
			return _kind;
		}

		public sealed override void Start(Entity entity, EntityUniverseFacade facade) {
			RunAnimation(entity, _animationGroup + ".begin", "Begin");
			entity.Logic.ActionFacade.SetActionCookie("charge", 0L);
		}

		public void Charge(Entity entity, EntityUniverseFacade facade) {
			var item = (entity.Inventory.ActiveItem().Item as ISwingableItem);
			if (item == null) {
				Logger.WriteLine("Not holding a tool during a tool action");
				Cancel(entity);
				return;
			}
			var charge = (int)entity.Logic.ActionFacade.GetActionCookie("charge", 0L);
			charge++;
			entity.Logic.ActionFacade.SetActionCookie("charge", (long)charge);
			// Start leaves charge at 0, so the first pass makes it 1, which meets this test and
			// swings.
			if (charge >= 0) {
				RunAnimation(entity, _animationGroup + ".swing", "Hit");
			}
			else if (!entity.Controller.ControlState(ControlAxis.Main).Down) {
				RunAnimation(entity, _animationGroup + ".swing", "Hit");
			} else 
				RunAnimation(entity, _animationGroup + ".charge", "Charge");
		}

		public void Hit(Entity entity, EntityUniverseFacade facade) {
			var item = (entity.Inventory.ActiveItem().Item as ISwingableItem);
			if (item == null) {
				Logger.WriteLine("Not holding a tool during a tool action");
				Cancel(entity);
				return;
			}
			// The stored charge is passed to the tool, not a fresh count.
			var charge = (int)entity.Logic.ActionFacade.GetActionCookie("charge", 0L);
			item.Hit(entity, facade, charge);
			RunAnimation(entity, _animationGroup + ".end", "End");
		}

		/// <summary>
		/// Leaves charge at -1 after End or a cancel; Start sets it back to 0.
		/// </summary>
		protected override void OnCancel(Entity entity) {
			base.OnCancel(entity);
			entity.Logic.ActionFacade.SetActionCookie("charge", -1L);
		}

		public void End(Entity entity, EntityUniverseFacade facade) {
			entity.Logic.ActionFacade.NoNextAction();
			OnCancel(entity);
		}
	}
}
