using System;
using System.Threading;

namespace Dornenor.Data {
	/// <summary>
	/// A manual-reset wait handle for threads that sleep until woken, such as a connection's writer
	/// thread waiting for packets. Set wakes every waiter and stays set until Reset.
	/// </summary>
	internal sealed class HeavyEvent : IDisposable {
		private readonly ManualResetEvent _event = new ManualResetEvent(false);
		private bool _disposed;

		public void Set() {
			if (_disposed) return;
			_event.Set();
		}

		public void Reset() {
			if (_disposed) return;
			_event.Reset();
		}

		/// <summary>
		/// Blocks until Set. Throws ObjectDisposedException once disposed, which ends a waiting
		/// writer thread.
		/// </summary>
		public void Wait() {
			if (_disposed) throw new ObjectDisposedException("HeavyEvent");
			_event.WaitOne();
		}

		public void Dispose() {
			if (_disposed) return;
			_disposed = true;
			// Wakes any thread still waiting before the handle goes away.
			_event.Set();
			_event.Close();
		}
	}
}
