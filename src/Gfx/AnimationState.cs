/*
 * Gives fixed answers: always interruptable, no pending transitions, pops "use", and ignores
 * requests.
 */
namespace Dornenor.Gfx {

    public sealed class AnimationState {

		public bool IsInterruptable() {
            return true;
        }

		public bool HasPendingTransitions() {
			return false;
		}

		public string PopPendingTransition() {
			return "use";
		}

		public void Request(string damage) {
		}
	}
}
