/*
 * Drives a smoker tool as a chain of animations. Start plays the begin animation and moves on to
 * Smoke only if the tool's Hit succeeds, otherwise straight to End. Smoke leads to SmokeFinish,
 * which applies the smoker's effect and calls End, whose end animation leads to Stop and no next
 * action.
 */
using Plukit.Base;
using Dornenor.Items.Gathering.Smoker;
using Dornenor.Logic;

namespace Dornenor.EntityActions {
	internal class SmokerEntityAction : EntityActionDriver {
		public SmokerEntityAction() {
			RegisterState("Start", Start);
			RegisterState("Smoke", Smoke);
			RegisterState("SmokeFinish", SmokeFinish);
			RegisterState("End", End);
			RegisterState("Stop", Stop);
		}

		public static string KindCode() {
			return "dornenor.entityAction.Smoker";
		}

		public override string Kind() {
			return KindCode();
		}

		/// <summary>
		/// Each state rechecks the active item, because it can change between animations. If the
		/// item is not a smoker, the action is cancelled and the calling state returns.
		/// </summary>
		private bool TryGetSmoker(Entity entity, out SmokerTool smokerTool) {
			smokerTool = entity.Inventory.ActiveItem().Item as SmokerTool;
			if (smokerTool != null) return true;
			Logger.WriteLine("Not holding a smoker during a smoker action");
			Cancel(entity);
			return false;
		}

		public override void Start(Entity entity, EntityUniverseFacade facade) {
			SmokerTool smokerTool;
			if (!TryGetSmoker(entity, out smokerTool)) return;
			RunAnimation(entity, "dornenor.emote.Smoker.begin", smokerTool.Hit(entity, facade) ? "Smoke" : "End");
		}

		public void Smoke(Entity entity, EntityUniverseFacade facade) {
			SmokerTool smokerTool;
			if (!TryGetSmoker(entity, out smokerTool)) return;
			RunAnimation(entity, "dornenor.emote.Smoker.smoke", "SmokeFinish");
		}

		public void SmokeFinish(Entity entity, EntityUniverseFacade facade) {
			SmokerTool smokerTool;
			if (!TryGetSmoker(entity, out smokerTool)) return;
			smokerTool.Smoke(entity, facade);
			// End is called directly here rather than reached through an animation.
			End(entity, facade);
		}

		public void End(Entity entity, EntityUniverseFacade facade) {
			SmokerTool smokerTool;
			if (!TryGetSmoker(entity, out smokerTool)) return;
			RunAnimation(entity, "dornenor.emote.Smoker.end", "Stop");
		}

		public void Stop(Entity entity, EntityUniverseFacade facade) {
			entity.Logic.ActionFacade.NoNextAction();
		}
	}
}
