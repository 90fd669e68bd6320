// Stands in for Plukit.Base.Event (the maker's base library): a manual-reset signal that worker
// threads set and a waiting thread waits on (Future.RegisterNotificationFlag sets it on completion).
// Written from the callers in src/.
using System;
using System.Threading;

namespace Plukit.Base
{
	public sealed class Event : IDisposable
	{
		private readonly ManualResetEventSlim _event = new ManualResetEventSlim(false);

		public void Set()
		{
			_event.Set();
		}

		public void Reset()
		{
			_event.Reset();
		}

		/// <summary>Blocks until the event is set.</summary>
		public void Wait()
		{
			_event.Wait();
		}

		/// <summary>Blocks until the event is set or the time runs out; true when set.</summary>
		public bool Wait(int milliseconds)
		{
			return _event.Wait(milliseconds);
		}

		/// <summary>The event's wait handle, for waiting on several signals at once.</summary>
		public WaitHandle WaitHandle()
		{
			return _event.WaitHandle;
		}

		public void Dispose()
		{
			_event.Dispose();
		}
	}
}
