using System;
using System.Diagnostics;

namespace Dornenor.Trace {
	/// <summary>
	/// Times the section inside a using block and hands the elapsed Stopwatch ticks to the
	/// TraceRecorder under its key when disposed. A struct, so timing a hot section allocates
	/// nothing.
	/// </summary>
	public struct TraceScope : IDisposable {
		private readonly TraceKeys _key;
		private readonly long _start;

		public TraceScope(TraceKeys key) {
			_key = key;
			_start = Stopwatch.GetTimestamp();
		}

		public void Dispose() {
			TraceRecorder.Instance.Record(_key, Stopwatch.GetTimestamp() - _start);
		}
	}
}
