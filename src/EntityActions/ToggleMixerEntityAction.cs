/*
 * Toggles a mixing station up or down through the "mixerState" action cookie. Start picks the
 * animation from the cookie. Raise and Lower record the finished position, and Cancel forces the
 * state to "raised". Wait and Loop are end states that do nothing.
 */
using Plukit.Base;
using Dornenor.Logic;
using Dornenor.Rendering;

namespace Dornenor.EntityActions {

	internal sealed class ToggleMixerEntityAction : EntityActionDriver {
		public ToggleMixerEntityAction() {
			RegisterState("Raise", Raise);
			RegisterState("Loop", Loop);
			RegisterState("Wait", Wait);
			RegisterState("Lower", Lower);
		}

		public static string KindCode() {
			return "dornenor.entityAction.ToggleMixerAction";
		}

		public override string Kind() {
			return KindCode();
		}

		public override void Start(Entity entity, EntityUniverseFacade facade) {
			var state = entity.Logic.ActionFacade.GetActionCookie("mixerState", "");

			// An empty or missing state starts a raise without marking the state as "changing".
			if(state.IsNullOrEmpty()) {
				RunAnimation(entity, "dornenor.emote.tile.MixingStation.raise", "Raise");
			} else {
				if(state == "lowered") {
					RunAnimation(entity, "dornenor.emote.tile.MixingStation.raise", "Raise");
				} else if(state == "raised") {
					RunAnimation(entity, "dornenor.emote.tile.MixingStation.lower", "Lower");

				}
				// Reached for any non-empty state. A state such as "changing" plays no animation
				// but is still written back.
				entity.Logic.ActionFacade.SetActionCookie("mixerState", "changing");
			}

		}


		public void Raise(Entity entity, EntityUniverseFacade facade) {
			entity.Logic.ActionFacade.SetActionCookie("mixerState", "raised");
			RunAnimation(entity, "dornenor.emote.tile.MixingStation.wait", "Wait");

		}

		/// <summary>
		/// A cancelled toggle always leaves the mixer recorded as raised, whichever way it was
		/// moving.
		/// </summary>
		public override void Cancel(Entity entity) {
			base.Cancel(entity);
			entity.Logic.ActionFacade.SetActionCookie("mixerState", "raised");
		}


		public void Wait(Entity entity, EntityUniverseFacade facade) {}

		public void Loop(Entity entity, EntityUniverseFacade facade) {}

		public void Lower(Entity entity, EntityUniverseFacade facade) {
			entity.Logic.ActionFacade.SetActionCookie("mixerState", "lowered");
			RunAnimation(entity, "dornenor.emote.tile.MixingStation.loop", "Loop");
		}
	}
}
