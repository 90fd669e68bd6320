/*
 * Caches one result per (resource, kind) pair, shared by every caller, behind a SpinLock. Query
 * hands the work to GameContext.Worker and caches the returned Future. QuerySync and
 * QuerySyncFuture instead insert an unfinished Future under the lock and leave the work to the
 * first caller, so later callers for that key receive the same Future. ClearCache, which Dispose
 * also runs, disposes cached entries that implement IDisposable and empties the cache.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Plukit.Base;
using Dornenor.Collections;
using Dornenor.Trace;

namespace Dornenor.Core {
    public sealed class ResourceManager : IDisposable {
        /// <summary>
        /// Values are stored as object and cast back to Future&lt;T&gt;, so querying one key with
        /// two different T throws InvalidCastException.
        /// </summary>
        private readonly Dictionary<Pair<string, string>, object> _resources = new Dictionary<Pair<string, string>, object>();
        /// <summary>
        /// SpinLock is a struct, so this field must stay non-readonly; a readonly field would make
        /// Enter and Exit act on copies. Thread-owner tracking is off.
        /// </summary>
        private SpinLock _lock = new SpinLock(false);

        public void Dispose() {
            ClearCache();
        }

        /// <summary>
        /// The first call for a key decides the work; later calls get the cached future and their
        /// func is ignored. Worker.Execute is called while the lock is held.
        /// </summary>
        public Future<T> Query<T>(string resource, string kind, Func<T> func) {
            var key = new Pair<string, string>(resource, kind);
            var hasGottenLock = false;
            _lock.Enter(ref hasGottenLock);
            try {
                object stored;
                if (_resources.TryGetValue(key, out stored)) {
                    return (Future<T>)stored;
                }
                var future = GameContext.Worker.Execute(func);
                _resources.Add(key, future);
                return future;
            } finally {
                _lock.Exit();
            }
        }

        /// <summary>
        /// The caller that inserts the future runs func on its own thread, outside the lock. It
        /// stores either the value or the thrown exception in the future, so this path always
        /// completes the entry it created.
        /// </summary>
        public T QuerySync<T>(string resource, string kind, Func<T> func) {
            Future<T> future;
            var key = new Pair<string, string>(resource, kind);
            var hasGottenLock = false;
            var shouldInvoke = false;

            _lock.Enter(ref hasGottenLock);
            try {
                object stored;
                if (_resources.TryGetValue(key, out stored)) {
                    future = (Future<T>)stored;
                } else {
                    future = new Future<T>();
                    _resources.Add(key, future);
                    shouldInvoke = true;
                }
            } finally {
                _lock.Exit();
            }

            if (shouldInvoke) {
                try {
                    using (new TraceScope(TraceKeys.WorkerManagerExecute)) {
                        future.SetResult(func.Invoke());
                    }
                } catch (Exception e) {
                    future.SetError(e);
                }
            }

            // Every caller, including the one that ran func, gets the outcome through Result.
            return future.Result();
        }

        /// <summary>
        /// The caller that receives invokeYourself = true owns the new, unfinished future and must
        /// complete it with SetResult or SetError, as QuerySync does. Callers that receive false
        /// get the existing entry.
        /// </summary>
        public Future<T> QuerySyncFuture<T>(string resource, string kind, out bool invokeYourself) {
            Future<T> future;
            var key = new Pair<string, string>(resource, kind);
            var hasGottenLock = false;

            invokeYourself = false;

            _lock.Enter(ref hasGottenLock);
            try {
                object stored;

                if (_resources.TryGetValue(key, out stored)) {
                    future = (Future<T>)stored;
                } else {
                    future = new Future<T>();
                    _resources.Add(key, future);
                    invokeYourself = true;
                }
            } finally {
                _lock.Exit();
            }

            return future;
        }

        public void ClearCache() {
            var hasGottenLock = false;

            _lock.Enter(ref hasGottenLock);
            try {
                // Entries are disposed while the lock is still held, before the dictionary is
                // cleared.
                foreach (var value in _resources.Values) {
                    var disposable = value as IDisposable;
                    if (disposable != null) {
                        disposable.Dispose();
                    }
                }

                _resources.Clear();
            } finally {
                _lock.Exit();
            }
        }
    }
}
