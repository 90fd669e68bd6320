// Stands in for Plukit.Base.Continuation and Continuation<T> (the maker's base library): a
// coroutine stepped from a loop that runs anyway (the start menu steps its connect routine once
// per frame). The routine yields how long to wait before it wants to run again. Written from the
// callers in src/ (Modes/StartMenu).
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace Plukit.Base
{
	public static class Continuation
	{
		/// <summary>Loops until duration has passed (wall clock, counted from the first step): each
		/// element is the time passed so far. Meant for foreach inside a coroutine that yields in
		/// its body, so the time passes between the steps.</summary>
		public static IEnumerable<TimeSpan> LoopFor(TimeSpan duration)
		{
			var clock = Stopwatch.StartNew();
			while (clock.Elapsed < duration) yield return clock.Elapsed;
		}
	}

	/// <summary>Runs a routine that takes a Holder of the value handed to each Step. The routine
	/// runs on until its next yield on each step that is due; a yielded TimeSpan puts the next
	/// run off until that much time has passed.</summary>
	public sealed class Continuation<T>
	{
		private readonly Holder<T> _holder = new Holder<T>();
		private readonly Func<Holder<T>, IEnumerable<TimeSpan>> _routine;
		private readonly Stopwatch _clock = new Stopwatch();
		private IEnumerator<TimeSpan> _steps;
		private TimeSpan _wait = TimeSpan.Zero;
		private bool _finished;

		public Continuation(Func<Holder<T>, IEnumerable<TimeSpan>> routine)
		{
			if (routine == null) throw new ArgumentNullException("routine");
			_routine = routine;
		}

		/// <summary>Hands value to the routine and runs it to its next yield when its wait is over.
		/// False once the routine has ended (then it is disposed); true while it goes on.</summary>
		public bool Step(T value)
		{
			if (_finished) return false;
			_holder.Value = value;
			if (_steps == null) {
				_steps = _routine(_holder).GetEnumerator();
			} else if (_clock.Elapsed < _wait) {
				return true;
			}
			bool more;
			try {
				more = _steps.MoveNext();
			} catch {
				Finish();
				throw;
			}
			if (!more) {
				Finish();
				return false;
			}
			_wait = _steps.Current;
			_clock.Reset();
			_clock.Start();
			return true;
		}

		private void Finish()
		{
			_finished = true;
			_holder.Value = default(T);
			_steps.Dispose();
			_steps = null;
		}
	}
}
