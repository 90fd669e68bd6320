/*
 * Plays a whistle for as long as the main button is held. Start plays the begin animation into
 * Loop. Each Loop pass blows the whistle and replays itself. Releasing the button calls EndWhistle
 * directly, which stops the sound and plays the end animation into End, and End clears the
 * follow-up action. Every step first checks that a WhistleTool is still held.
 */
using Plukit.Base;
using Dornenor.Effects;
using Dornenor.Items;
using Dornenor.Logic;
using Dornenor.Particles;
using Dornenor.Rendering;
using Dornenor.Tiles;

namespace Dornenor.EntityActions {
	internal sealed class WhistleEntityAction : EntityActionDriver {
		public WhistleEntityAction() {
			RegisterState("Start", Start, true);
			RegisterState("Loop", Loop, true);
			RegisterState("EndWhistle", EndWhistle, true);
			RegisterState("End", End, true);
		}

		public static string KindCode() {
			return "dornenor.entityAction.Whistle";
		}

		public override string Kind() {
			return KindCode();
		}

		/// <summary>
		/// Cancels the action as well as reporting failure, so callers only need to skip their
		/// work.
		/// </summary>
		private bool TryGetWhistle(Entity entity, out WhistleTool whistleTool) {
			whistleTool = entity.Inventory.ActiveItem().Item as WhistleTool;
			if (whistleTool != null) {
				return true;
			}
			Logger.WriteLine("Not holding a whistle during a whistle action");
			Cancel(entity);
			return false;
		}

		public override void Start(Entity entity, EntityUniverseFacade facade) {
			WhistleTool whistleTool;

			if (TryGetWhistle(entity, out whistleTool)) {
				RunAnimation(entity, "dornenor.emote.Whistle.begin", "Loop");	
			}				
		
		}

		public void Loop(Entity entity, EntityUniverseFacade facade) {
			WhistleTool whistleTool;

			if (TryGetWhistle(entity, out whistleTool)) {
				if (entity.Controller.ControlState(ControlAxis.Main).Down == false) {
					// Called directly rather than through an animation, so the end animation
					// begins in this same step.
					EndWhistle(entity, facade);
					return;
				}
				// The current universe step is passed with each blow while the loop repeats.
				whistleTool.BlowWhistle("dornenor.emote.Whistle.loop",entity, facade.Step);
		
				RunAnimation(entity, "dornenor.emote.Whistle.loop", "Loop");
			}							
		}

		public void EndWhistle(Entity entity, EntityUniverseFacade facade) {
			WhistleTool whistleTool;

			if (TryGetWhistle(entity, out whistleTool)) {
				whistleTool.StopBlowing();
				RunAnimation(entity, "dornenor.emote.Whistle.end", "End");
			}			

		}

		public void End(Entity entity, EntityUniverseFacade facade) {
			entity.Logic.ActionFacade.NoNextAction();
		}
	}
}
