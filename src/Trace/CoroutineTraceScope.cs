using System.Collections.Generic;
using Plukit.Base;

namespace Dornenor.Trace {
	/// <summary>
	/// A coroutine runs in slices, one per MoveNext, spread over many steps; a using block around
	/// it would time only its creation. Trace wraps the coroutine so every slice it runs is timed
	/// under the key, and the steps it yields pass through unchanged.
	/// </summary>
	public static class CoroutineTraceScope {
		public static IEnumerable<Timestep> Trace(TraceKeys key, IEnumerable<Timestep> coroutine) {
			using (var enumerator = coroutine.GetEnumerator()) {
				while (true) {
					Timestep current;
					using (new TraceScope(key)) {
						if (!enumerator.MoveNext()) yield break;
						current = enumerator.Current;
					}
					yield return current;
				}
			}
		}
	}
}
