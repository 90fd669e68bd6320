// Stands in for Plukit.Base.RwLock (the maker's base library): a reader/writer lock; many readers
// or one writer, re-entrant on the same thread. Written from the callers in src/.
using System;
using System.Threading;

namespace Plukit.Base
{
	public sealed class RwLock : IDisposable
	{
		private readonly ReaderWriterLockSlim _lock = new ReaderWriterLockSlim(LockRecursionPolicy.SupportsRecursion);

		public void EnterReadLock()
		{
			_lock.EnterReadLock();
		}

		public void ExitReadLock()
		{
			_lock.ExitReadLock();
		}

		public void EnterWriteLock()
		{
			_lock.EnterWriteLock();
		}

		public void ExitWriteLock()
		{
			_lock.ExitWriteLock();
		}

		public void Dispose()
		{
			_lock.Dispose();
		}
	}
}
