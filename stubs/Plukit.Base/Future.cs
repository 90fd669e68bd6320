// Stands in for Plukit.Base.Future<T> (the maker's base library): the result of work done on
// another thread; the worker sets a result or an error, the caller polls, waits for or takes it.
// Written from the callers in src/.
using System;
using System.Collections.Generic;
using System.Threading;

namespace Plukit.Base
{
	public class Future<T> : IDisposable
	{
		private readonly object _sync = new object();
		private bool _completed;
		private T _result;
		private Exception _error;
		private List<Event> _notify;

		public bool IsCompleted
		{
			get { lock (_sync) return _completed; }
		}

		public void SetResult(T result)
		{
			Complete(result, null);
		}

		public void SetError(Exception error)
		{
			Complete(default(T), error ?? new Exception("Future failed."));
		}

		private void Complete(T result, Exception error)
		{
			List<Event> notify;
			lock (_sync) {
				if (_completed) throw new InvalidOperationException("Future already completed.");
				_result = result;
				_error = error;
				_completed = true;
				notify = _notify;
				_notify = null;
				Monitor.PulseAll(_sync);
			}
			if (notify != null) {
				foreach (var flag in notify) flag.Set();
			}
		}

		/// <summary>Sets the event when the future completes (at once if it already has).</summary>
		public void RegisterNotificationFlag(Event flag)
		{
			lock (_sync) {
				if (!_completed) {
					if (_notify == null) _notify = new List<Event>();
					_notify.Add(flag);
					return;
				}
			}
			flag.Set();
		}

		/// <summary>Waits up to the given time for completion; true when completed.</summary>
		public bool Wait(int milliseconds)
		{
			lock (_sync) {
				if (_completed) return true;
				if (milliseconds < 0) {
					while (!_completed) Monitor.Wait(_sync);
					return true;
				}
				var deadline = Environment.TickCount + milliseconds;
				while (!_completed) {
					var left = deadline - Environment.TickCount;
					if (left <= 0) return false;
					Monitor.Wait(_sync, left);
				}
				return true;
			}
		}

		/// <summary>Waits until the future completes; returns its result or throws its error.</summary>
		public T Result()
		{
			lock (_sync) {
				while (!_completed) Monitor.Wait(_sync);
				if (_error != null) throw new Exception("Future failed: " + _error.Message, _error);
				return _result;
			}
		}

		/// <summary>As Result, and the future lets go of the value afterwards.</summary>
		public T TakeResult()
		{
			T result = Result();
			lock (_sync) _result = default(T);
			return result;
		}

		/// <summary>Drops the result and any registered flags; the work itself is not stopped.</summary>
		public void Dispose()
		{
			lock (_sync) {
				_result = default(T);
				_notify = null;
			}
		}
	}
}
