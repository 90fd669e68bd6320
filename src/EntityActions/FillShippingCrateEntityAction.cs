/*
 * Drives filling a shipping crate through the "inboxState" action cookie. The fill runs only from
 * "empty", passes through "changing" while the animation plays, and ends at "full".
 */
using Plukit.Base;
using Dornenor.Logic;
using Dornenor.Rendering;

namespace Dornenor.EntityActions {

	internal sealed class FillShippingCrateEntityAction : EntityActionDriver {
		public FillShippingCrateEntityAction() {
			RegisterState("Fill", Fill);
		}

		public static string KindCode() {
			return "dornenor.entityAction.FillShippingCrateAction";
		}

		public override string Kind() {
			return KindCode();
		}

		public override void Start(Entity entity, EntityUniverseFacade facade) {
			var state = entity.Logic.ActionFacade.GetActionCookie("inboxState", "");

			// A missing cookie reads as "", which, like any state other than "empty", ends the
			// action without animating.
			if(state == "empty") {
				RunAnimation(entity, "dornenor.emote.tile.shippingDock.fill", "Fill");
				entity.Logic.ActionFacade.SetActionCookie("inboxState", "changing");
			} else {
				entity.Logic.ActionFacade.NoNextAction();
			}

		}


		public void Fill(Entity entity, EntityUniverseFacade facade) {
			entity.Logic.ActionFacade.SetActionCookie("inboxState", "full");
			entity.Logic.ActionFacade.NoNextAction();
		}
	}
}
