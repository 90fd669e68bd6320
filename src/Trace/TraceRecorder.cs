using System.Threading;

namespace Dornenor.Trace {
	/// <summary>
	/// Sums, per trace key, how often a TraceScope closed and how many Stopwatch ticks it spent in
	/// the current period. Scopes close on any thread, so the sums are kept with Interlocked. Flush
	/// ends the period: the sums move to the last-period tables and counting starts again at zero.
	/// </summary>
	public sealed class TraceRecorder {
		public static readonly TraceRecorder Instance = new TraceRecorder();

		private long[] _calls = new long[(int)TraceKeys.Count];
		private long[] _ticks = new long[(int)TraceKeys.Count];
		private long[] _lastCalls = new long[(int)TraceKeys.Count];
		private long[] _lastTicks = new long[(int)TraceKeys.Count];

		internal void Record(TraceKeys key, long elapsedTicks) {
			var index = (int)key;
			if (index < 0 || index >= (int)TraceKeys.Count) return;
			Interlocked.Increment(ref _calls[index]);
			Interlocked.Add(ref _ticks[index], elapsedTicks);
		}

		public void Flush() {
			for (var i = 0; i < (int)TraceKeys.Count; i++) {
				_lastCalls[i] = Interlocked.Exchange(ref _calls[i], 0L);
				_lastTicks[i] = Interlocked.Exchange(ref _ticks[i], 0L);
			}
		}
	}
}
