// Stands in for Plukit.Base.LockedQueue<T> (the maker's base library): a first-in first-out queue
// that several threads share (network packets, worker batches). Written from the callers in src/.
using System;
using System.Collections.Generic;
using System.Threading;

namespace Plukit.Base
{
	public class LockedQueue<T> : IDisposable
	{
		private readonly Queue<T> _queue = new Queue<T>();
		private bool _disposed;

		public int Count
		{
			get { lock (_queue) return _queue.Count; }
		}

		public void Enqueue(T value)
		{
			lock (_queue) {
				if (_disposed) throw new ObjectDisposedException("LockedQueue");
				_queue.Enqueue(value);
			}
		}

		public bool TryDequeue(out T value)
		{
			lock (_queue) {
				if (_queue.Count == 0) {
					value = default(T);
					return false;
				}
				value = _queue.Dequeue();
				Monitor.PulseAll(_queue);
				return true;
			}
		}

		/// <summary>Calls the action on every queued value, front first, under the lock.</summary>
		public void Map(Action<T> action)
		{
			lock (_queue) {
				foreach (var value in _queue) action(value);
			}
		}

		/// <summary>Waits until fewer than limit values are queued, or the time runs out; true when below the limit.</summary>
		public bool WaitForNotFullQueue(int limit, int milliseconds)
		{
			lock (_queue) {
				var deadline = Environment.TickCount + milliseconds;
				while (_queue.Count >= limit && !_disposed) {
					var left = deadline - Environment.TickCount;
					if (left <= 0) return false;
					Monitor.Wait(_queue, left);
				}
				return _queue.Count < limit;
			}
		}

		/// <summary>Empties the queue and wakes any waiting thread; later Enqueue calls throw.</summary>
		public void Dispose()
		{
			lock (_queue) {
				_disposed = true;
				_queue.Clear();
				Monitor.PulseAll(_queue);
			}
		}
	}
}
