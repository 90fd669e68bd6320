/*
 * Runs queued delegates on a fixed pool of background threads, and lets callers get a Future, fire
 * and forget, or spread a list across the pool. Each entry point builds a WorkItem, enqueues it
 * under the spin lock and signals the auto-reset event. A woken worker dequeues one item and
 * re-signals while more remain, so wake-ups chain through the pool. Waiting callers can pump the
 * same queue on their own thread. Dispose refuses new work, drains the queue on the disposing
 * thread, then stops the workers and disposes them and the event.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.ExceptionServices;
using System.Security;
using System.Threading;
using Plukit.Base;
using Dornenor.Trace;

namespace Dornenor.Core
{
    public sealed class WorkerManager : IDisposable
    {
        /// <summary>
        /// Auto-reset, so each Set releases at most one waiting worker, and the workers pass the
        /// signal on themselves.
        /// </summary>
        private AutoResetEvent _event;
        /// <summary>
        /// Shared by enqueuing callers, workers and pumping threads, and only touched while _lock
        /// is held.
        /// </summary>
        private readonly Queue<WorkItem> _work = new Queue<WorkItem>();
        private bool _stopWorkers;

        /// <summary>
        /// SpinLock is a mutable struct, so this field must stay non-readonly, or each Enter and
        /// Exit would act on a copy; false turns off owner tracking.
        /// </summary>
        private SpinLock _lock = new SpinLock(false);
        private Wrapper<Thread>[] _workers;

        // When dispose goes into effect, this prevents further work to be enqueued for a while but makes it possible for the job threads to finish their work.
        private bool _stopExecutes;

        /// <summary>
        /// Starts Constants.WorkerThreads threads, each running Worker and blocking on _event until
        /// work arrives.
        /// </summary>
        public WorkerManager()
        {
            _event = new AutoResetEvent(false);
            _workers = new Wrapper<Thread>[Constants.WorkerThreads];
            for (var i = 0; i < _workers.Length; i++)
            {
                var t = new Thread(Worker);
                t.Start();
                _workers[i] = new Wrapper<Thread>(t);
            }
        }

        /// <summary>
        /// Order matters: new work is refused first so the drain loop can end, queued items then
        /// run here on the calling thread, and only after that are the workers told to stop and
        /// woken.
        /// </summary>
        public void Dispose()
        {
            var lockTaken = false;

            _lock.Enter(ref lockTaken);
            _stopExecutes = true;
            _lock.Exit();

            // Drains whatever is still queued on this thread, so each Future already handed out
            // still gets a result or an error.
            while (PumpSingle()) { }

            lockTaken = false;
            _lock.Enter(ref lockTaken);
            _stopWorkers = true;
            _lock.Exit();

            if (_event != null)
            {
                // Wakes one sleeping worker; each worker sets the event again as it leaves its
                // loop, so the wake-up reaches all of them.
                _event.Set();
            }

            if (_workers != null)
            {
                for (var i = 0; i < _workers.Length; ++i)
                {
                    Plukit.Base.ThreadHelper.Dispose(ref _workers[i].Value);
                }

                _workers = null;
            }
            if (_event != null)
            {
                _event.Dispose();
                _event = null;
            }
        }

        /// <summary>
        /// The returned Future completes with the delegate's value or with the exception it threw;
        /// nothing is rethrown on the worker thread.
        /// </summary>
        public Future<T> Execute<T>(Func<T> action)
        {
            var result = new Future<T>();

            void Invoker(WorkItem item)
            {
                try
                {
                    using (new TraceScope(TraceKeys.WorkerManagerExecute))
                    {
                        result.SetResult(action());
                    }
                }
                catch (Exception e)
                {
                    result.SetError(e);
                }
            }

            var lockTaken = false;
            var workItem = new WorkItem
            {
                Invoker = Invoker
            };
            _lock.Enter(ref lockTaken);
            // Checked under the lock so no item can slip into the queue after Dispose has started
            // draining it.
            if (_stopExecutes)
            {
                _lock.Exit();
                throw new Exception("Worker stopped, work abandonned.");
            }
            _work.Enqueue(workItem);
            _lock.Exit();
            _event.Set();

            return result;
        }

        /// <summary>
        /// Like Execute, but returns the FutureAction holder. Its Started flag lets either a worker
        /// or the Foreach caller run the action, whichever claims it first.
        /// </summary>
        private FutureAction<T> InnerExecute<T>(Func<T> action)
        {
            var future = new FutureAction<T>
            {
                Future = new Future<T>(),
                Action = action,
            };

            var workItem = new WorkItem
            {
                Parameter = future,
                Invoker = InnerExecuteInvoker<T>.Invoke,
            };

            var lockTaken = false;
            _lock.Enter(ref lockTaken);
            if (_stopExecutes)
            {
                _lock.Exit();
                throw new Exception("Worker stopped, work abandoned.");
            }
            _work.Enqueue(workItem);
            _lock.Exit();
            _event.Set();

            return future;
        }

        private static class InnerExecuteInvoker<T>
        {
            public static void Invoke(WorkItem workItem)
            {
                var future = (FutureAction<T>)workItem.Parameter;
                try
                {
                    // Claiming Started under a lock on the holder makes the action run once, even
                    // when ForeachBatched or Foreach runs leftover actions on the caller thread.
                    lock (future)
                    {
                        // this check can then be inside the lock because we are already blocking on the lock if the
                        //  action is already started, more importantly we then can just return back into the loop and the
                        //  other thread will move on to the next task.
                        if (future.Started) return;

                        future.Started = true;
                    }

                    using (new TraceScope(TraceKeys.WorkerManagerInnerExecute))
                    {
                        future.Future.SetResult(future.Action());
                    }
                }
                catch (Exception e)
                {
                    future.Future.SetError(e);
                }
            }
        }

        /// <summary>
        /// Shared between the queue and the Foreach caller; Started is only read and written while
        /// the instance itself is locked.
        /// </summary>
        private sealed class FutureAction<T>
        {
            public Func<T> Action;
            public Future<T> Future;
            public bool Started;
        }

        /// <summary>
        /// Copied by value into and out of the queue; a default instance has a null Invoker, which
        /// Worker reads as an empty queue.
        /// </summary>
        private struct WorkItem
        {
            public Action<WorkItem> Invoker;
            public Action<object> Action;
            public object Parameter;
        }

        private static readonly Action<WorkItem> FireAndForgetInvokerAction = FireAndForgetInvoker;

        /// <summary>
        /// Exceptions from action are only logged, and there is no Future, so the caller cannot
        /// observe completion.
        /// </summary>
        public void FireAndForget(Action<object> action, object parameter)
        {
            var lockTaken = false;

            _lock.Enter(ref lockTaken);
            if (_stopExecutes)
            {
                _lock.Exit();
                throw new Exception();
            }
            _work.Enqueue(new WorkItem
            {
                Invoker = FireAndForgetInvokerAction,
                Action = action,
                Parameter = parameter
            });
            _lock.Exit();
            _event.Set();
        }

        private static void FireAndForgetInvoker(WorkItem workItem)
        {
            try
            {
                using (new TraceScope(TraceKeys.WorkerManagerFireAndForget))
                {
                    workItem.Action(workItem.Parameter);
                }
            }
            catch (Exception e)
            {
                Logger.LogException("Fire and forget action raised exception.", e);
            }
        }

        /// <summary>
        /// Runs at most one queued item on the calling thread. Returns false when the queue is
        /// empty or the workers are stopping, and true after an item ran.
        /// </summary>
        private bool PumpSingle()
        {
            var lockTaken = false;
            _lock.Enter(ref lockTaken);
            if (_stopWorkers)
            {
                _lock.Exit();
                return false;
            }
            WorkItem workItem;
            if (_work.Count > 0) workItem = _work.Dequeue();
            else
            {
                _lock.Exit();
                return false;
            }
            _lock.Exit();

            // Invoked after the lock is released, so the item can enqueue work or pump without
            // deadlocking on the non-reentrant spin lock.
            workItem.Invoker(workItem);
            return true;
        }

        /// <summary>
        /// Lets a waiting thread help: it runs queued items itself while the Future is incomplete,
        /// and calls future.Wait(1) only when there is nothing to run.
        /// </summary>
        public void PumpWhileWaiting<T>(Future<T> future)
        {
            while (!future.IsCompleted)
            {
                if (!PumpSingle()) future.Wait(1);
            }
        }

        /// <summary>
        /// On .NET Framework, HandleProcessCorruptedStateExceptions lets the catch below also log
        /// corrupted-state exceptions such as access violations before the thread ends.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        [SecurityCritical]
        private void Worker()
        {
            // Workers run with invariant culture, so formatting and parsing inside work items do
            // not depend on the machine's locale.
            Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
            Thread.CurrentThread.CurrentUICulture = CultureInfo.InvariantCulture;

            try
            {
                while (!_stopWorkers)
                {
                    _event.WaitOne();

                    // This if-loop must check preconditions multiple times, since everytime the work queue is empty and
                    // we block

                    while (true)
                    {
                        WorkItem item = new WorkItem();

                        var lockTaken = false;
                        _lock.Enter(ref lockTaken);
                        if (_stopWorkers)
                        {
                            _lock.Exit();
                            break;
                        }
                        var count = _work.Count;
                        if (count > 0)
                            item = _work.Dequeue();
                        // More than one item before this dequeue means work remains, so another
                        // worker is woken below to take it in parallel.
                        bool stillInQueue = count > 1;
                        _lock.Exit();
                        // A null Invoker means nothing was dequeued, so the worker goes back to
                        // waiting on the event.
                        if (item.Invoker == null)
                        {
                            break;
                        }
                        if(stillInQueue)
                            _event.Set();

                        item.Invoker(item);
                    }
                }

                _event.Set(); // For recursive calls since we shutdown
            }
            catch (Exception e)
            {
                Logger.LogCriticalException("Dornenor.Core.WorkerManager.Worker exited with exception", e);
            }
        }

        /// <summary>
        /// Splits items into chunks of perBatch and keeps at most batchSize chunks in flight,
        /// reusing a slot as soon as its chunk finishes. Returns once every chunk has finished.
        /// </summary>
        public void ForeachBatched<T>(List<T> items, Action<T> func, int perBatch = 0, int batchSize = 0, bool allowPumping = true)
        {
            using (new TraceScope(TraceKeys.WorkerManagerForeach))
            {
                if (batchSize == 0) batchSize = Constants.WorkerThreads;
                // Aims at about four chunks per slot: 1000 items with batchSize 8 give 1000 / 32 =
                // 31 items per chunk, and fewer than 32 items give 1.
                if (perBatch == 0) perBatch = Math.Max(1, items.Count / (batchSize * 4));
                Wrapper<FutureAction<int>>[] array = new Wrapper<FutureAction<int>>[batchSize];

                var enumerator = items.GetEnumerator();

                Event @event = new Event();

                while (enumerator.MoveNext())
                {
                    while (true)
                    {
                        // Reset happens before the scan, so a notification arriving during the
                        // scan leaves the event set and the Wait below returns at once.
                        @event.Reset();
                        int nextIndex = -1;

                        // Takes the first empty slot, or the first finished one after calling
                        // Result on it; busy slots are skipped.
                        for (var i = 0; i < batchSize; i++)
                        {
                            var workingOn = array[i].Value;

                            if (workingOn == null)
                            {
                                nextIndex = i;
                                break;
                            }

                            if (!workingOn.Future.IsCompleted)
                                continue;

                            workingOn.Future.Result();
                            array[i] = new Wrapper<FutureAction<int>>(null);
                            nextIndex = i;
                            break;
                        }

                        if (nextIndex == -1)
                        {
                            @event.Wait();
                            continue;
                        }
                        // A new array for each chunk, because the closure below captures it and
                        // the chunk may still be running when the next one is filled.
                        T[] itemCapture = new T[perBatch];
                        var itemCountCapture = 0;
                        // The current item is taken first. With perBatch 3 and items a to e, the
                        // chunks are a,b,c and d,e, and the outer MoveNext moves from c to d.
                        do
                        {
                            itemCapture[itemCountCapture++] = enumerator.Current;
                        } while (itemCountCapture != perBatch && enumerator.MoveNext());

                        var innerExecute = InnerExecute(() =>
                        {
                            for (var i = 0; i < itemCountCapture; i++)
                                func(itemCapture[i]);
                            return 0;
                        });
                        // Registers @event with this chunk's Future, so the Wait above can end
                        // when the chunk completes.
                        innerExecute.Future.RegisterNotificationFlag(@event);
                        array[nextIndex] = new Wrapper<FutureAction<int>>(innerExecute);
                        break;
                    }
                }

                // After the input ends, with pumping, this thread runs queued work while waiting
                // on each remaining chunk.
                if (allowPumping)
                {
                    foreach (var t in array)
                    {
                        var action = t.Value;
                        if (action == null) continue;

                        PumpWhileWaiting(action.Future);
                        action.Future.Result();
                    }
                }
                else
                {
                    // Without pumping, this thread first runs every chunk no worker has claimed
                    // yet. It claims Started under the holder's lock, so each chunk still runs
                    // once.
                    foreach (var t in array)
                    {
                        var action = t.Value;
                        if (action == null) continue;

                        var start = false;
                        lock (action)
                        {
                            if (action.Started) continue;

                            start = true;
                            action.Started = true;
                        }
                        if (start)
                        {
                            try
                            {
                                action.Future.SetResult(action.Action());
                            }
                            catch (Exception e)
                            {
                                action.Future.SetError(e);
                            }
                        }
                    }

                    foreach (var t in array)
                    {
                        var action = t.Value;
                        if (action == null) continue;

                        action.Future.Result();
                    }
                }

                @event.Dispose();
            }
        }

        /// <summary>
        /// Same scheduling, but one item per work item, and it collects each return value. Results
        /// come in slot-reuse order, not input order, and the whole list is built before the method
        /// returns.
        /// </summary>
        public IEnumerable<O> Foreach<I, O>(IEnumerable<I> items, Func<I, O> func, int batchSize = 0, bool allowPumping = true)
        {
            using (new TraceScope(TraceKeys.WorkerManagerForeach))
            {
                if (batchSize == 0) batchSize = Constants.WorkerThreads;

                Wrapper<FutureAction<O>>[] array = new Wrapper<FutureAction<O>>[batchSize];

                var enumerator = items.GetEnumerator();

                var result = new List<O>();

                Event @event = new Event();

                while (enumerator.MoveNext())
                {
                    while (true)
                    {
                        @event.Reset();
                        int nextIndex = -1;

                        for (var i = 0; i < batchSize; i++)
                        {
                            var workingOn = array[i].Value;

                            if (workingOn == null)
                            {
                                nextIndex = i;
                                break;
                            }

                            if (!workingOn.Future.IsCompleted)
                                continue;

                            // With batchSize 2, if the second item finishes before the first, the
                            // scan for the third item skips busy slot 0 and adds the second item's
                            // result first.
                            result.Add(workingOn.Future.Result());
                            array[i] = new Wrapper<FutureAction<O>>(null);
                            nextIndex = i;
                            break;
                        }

                        if (nextIndex == -1)
                        {
                            @event.Wait();
                            continue;
                        }
                        // Copied into a fresh local for each item; reading enumerator.Current
                        // inside the closure would see a later item.
                        var itemCapture = enumerator.Current;

                        var innerExecute = InnerExecute(() => func(itemCapture));
                        innerExecute.Future.RegisterNotificationFlag(@event);
                        array[nextIndex] = new Wrapper<FutureAction<O>>(innerExecute);
                        break;
                    }
                }

                if (allowPumping)
                {
                    foreach (var t in array)
                    {
                        var action = t.Value;
                        if (action == null) continue;

                        PumpWhileWaiting(action.Future);
                        result.Add(action.Future.Result());
                    }
                }
                else
                {
                    foreach (var t in array)
                    {
                        var action = t.Value;
                        if (action == null) continue;

                        var start = false;
                        lock (action)
                        {
                            if (action.Started) continue;

                            start = true;
                            action.Started = true;
                        }
                        if (start)
                        {
                            try
                            {
                                action.Future.SetResult(action.Action());
                            }
                            catch (Exception e)
                            {
                                action.Future.SetError(e);
                            }
                        }
                    }
                    
                    foreach (var t in array)
                    {
                        var action = t.Value;
                        if (action == null) continue;
                        
                        result.Add(action.Future.Result());
                    }
                }

                @event.Dispose();

                return result;
            }
        }
    }
}
