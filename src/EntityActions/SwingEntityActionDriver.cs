/*
 * Abstract base for charge-then-swing actions. Start resets the charge cookie to 0 and plays the
 * begin animation. Begin and Charge share one handler that adds 1 per pass, and Hit hands the
 * charge to the subclass's InnerHit before the end animation leads to End.
 */
using Dornenor.Logic;

namespace Dornenor.EntityActions {
	public abstract class SwingEntityActionDriver : EntityActionDriver {
		private readonly string _kind;
		private readonly string _animationGroup;

		protected SwingEntityActionDriver(string kind, string animationGroup) {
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

		public override void Start(Entity entity, EntityUniverseFacade facade) {
			RunAnimation(entity, _animationGroup + ".begin", "Begin");
			entity.Logic.ActionFacade.SetActionCookie("charge", 0L);
		}

		public void Charge(Entity entity, EntityUniverseFacade facade) {
			var charge = (int)entity.Logic.ActionFacade.GetActionCookie("charge", 0L);
            charge++;
            entity.Logic.ActionFacade.SetActionCookie("charge", (long)charge);
			// Swings once charge reaches InnerMaxCharge or Main is released. With the default of
			// 0, the first pass (charge 1) swings at once. An override returning 3 charges through
			// values 1 and 2 while Main is held, then swings at 3.
			if (charge >= InnerMaxCharge()) {
				RunAnimation(entity, _animationGroup + ".swing", "Hit");
			}
			else if (!entity.Controller.ControlState(ControlAxis.Main).Down) {
				RunAnimation(entity, _animationGroup + ".swing", "Hit");
			}
			else RunAnimation(entity, _animationGroup + ".charge", "Charge");
		}

		protected abstract void InnerHit(Entity entity, EntityUniverseFacade facade, int charge);

		protected virtual int InnerMaxCharge() {
			return 0;
		}

		public void Hit(Entity entity, EntityUniverseFacade facade) {
			var charge = (int)entity.Logic.ActionFacade.GetActionCookie("charge", 0L);
			InnerHit(entity, facade, charge);
			RunAnimation(entity, _animationGroup + ".end", "End");
		}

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
