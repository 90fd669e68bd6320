/*
 * Keeps a FIFO of entity ids that holds each id at most once, using a Queue for order and an
 * EntityIdSet for membership. Remove only drops an id from the set, leaving its queue entry stale.
 * Dequeue and Peek skip and discard entries no longer in the set, and Count reports the set's
 * size.
 */
using System.Collections;
using System.Collections.Generic;
using Plukit.Base;
using Dornenor.Logic;

namespace Dornenor.Collections {
    public sealed class EntityIdUniqueQueue : IEnumerable<EntityId> {
        private readonly Queue<EntityId> _queue;
        private readonly EntityIdSet _set;

        public EntityIdUniqueQueue() {
            _queue = new Queue<EntityId>();
            _set = new EntityIdSet();
        }

        [AllowBoxing]
        IEnumerator<EntityId> IEnumerable<EntityId>.GetEnumerator() {
            return ((IEnumerable<EntityId>)_queue).GetEnumerator();
        }

        [AllowBoxing]
        IEnumerator IEnumerable.GetEnumerator() {
            return ((IEnumerable<EntityId>)_queue).GetEnumerator();
        }

        public Queue<EntityId>.Enumerator GetEnumerator() {
            return _queue.GetEnumerator();
        }

        public bool Enqueue(EntityId value) {
            if (!_set.Add(value)) return false;
            // An id enqueued again after Remove drops its stale entry, which would otherwise count
            // as live ahead of the ids enqueued since. Stale entries exist only while the queue is
            // not shorter than the set.
            if (_queue.Count >= _set.Count) {
                // Rotates the whole queue once, keeping order and dropping entries equal to value:
                // for example, queue [a, b] with a removed becomes [b], and the re-enqueued a then
                // goes to the back.
                for (var i = _queue.Count; i > 0; i--) {
                    var entry = _queue.Dequeue();
                    if (entry != value) _queue.Enqueue(entry);
                }
            }
            _queue.Enqueue(value);
            return true;
        }

        public bool Contains(EntityId value) {
            return _set.Contains(value);
        }

        public EntityId Dequeue() {
            while (true) {
                // With no live ids left, this drains any stale entries and then Queue.Dequeue
                // throws InvalidOperationException.
                var result = _queue.Dequeue();
                if (!_set.Contains(result))
                    continue;
                _set.Remove(result);
                return result;
            }
        }

        public void Remove(EntityId value) {
            _set.Remove(value);
        }

        public bool Peek(out EntityId result) {
            while (_queue.Count > 0) {
                result = _queue.Peek();
                if (_set.Contains(result))
                    return true;
                _queue.Dequeue();
            }
            result = new EntityId();
            return false;
        }

        public int Count {
            get {
                return _set.Count;
            }
        }

        public void Clear() {
            _set.Clear();
            if (_queue.Count > 0)
                _queue.Clear();
        }

        public void AddAll(IEnumerable<EntityId> source) {
            foreach (var item in source) {
                Enqueue(item);
            }
        }

        public EntityId[] ToArray() {
            // Copies the raw queue, so ids removed but not yet skipped by Dequeue or Peek appear
            // here, as they also do in enumeration.
            var array = new EntityId[_queue.Count];
            _queue.CopyTo(array, 0);
            return array;
        }
    }
}
