/*
 * Holds three walking flags that are copied to and from a blob under fixed keys; Restore reads the
 * same keys that Store writes, so the two must change together.
 */
using Plukit.Base;

namespace Dornenor.Behavior.Entities {
	public struct WalkParameters {
		public bool Unimportant;
		public bool Slow;
		public bool Wandering;

		public void Store(Blob blob) {
			blob.SetBool("unimportant", Unimportant);
			blob.SetBool("slow", Slow);
			blob.SetBool("wandering", Wandering);
		}

		public void Restore(Blob blob) {
			Unimportant = blob.GetBool("unimportant");
			Slow = blob.GetBool("slow");
			Wandering = blob.GetBool("wandering");
		}
	}
}
