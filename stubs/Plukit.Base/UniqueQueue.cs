// Stands in for Plukit.Base.UniqueQueue<T> (the maker's base library): a first-in first-out queue
// that holds each value at most once; enqueueing a value already waiting does nothing.
// Written from the callers in src/.
using System.Collections.Generic;

namespace Plukit.Base
{
	public class UniqueQueue<T>
	{
		private readonly Queue<T> _queue = new Queue<T>();
		private readonly HashSet<T> _members;

		public UniqueQueue()
		{
			_members = new HashSet<T>();
		}

		public UniqueQueue(IEqualityComparer<T> comparer)
		{
			_members = new HashSet<T>(comparer);
		}

		public int Count
		{
			get { return _queue.Count; }
		}

		/// <summary>Adds the value at the end unless it is already queued; true when added.</summary>
		public bool Enqueue(T value)
		{
			if (!_members.Add(value)) return false;
			_queue.Enqueue(value);
			return true;
		}

		public T Dequeue()
		{
			T value = _queue.Dequeue();
			_members.Remove(value);
			return value;
		}

		/// <summary>The value at the front without taking it; false when the queue is empty.</summary>
		public bool Peek(out T value)
		{
			if (_queue.Count == 0) {
				value = default(T);
				return false;
			}
			value = _queue.Peek();
			return true;
		}

		public bool Contains(T value)
		{
			return _members.Contains(value);
		}

		/// <summary>Takes the value out of the queue wherever it stands; true when it was queued.</summary>
		public bool Remove(T value)
		{
			if (!_members.Remove(value)) return false;
			int count = _queue.Count;
			for (int i = 0; i < count; i++) {
				T item = _queue.Dequeue();
				if (_members.Comparer.Equals(item, value)) continue;
				_queue.Enqueue(item);
			}
			return true;
		}

		/// <summary>The queued values, front first.</summary>
		public Queue<T>.Enumerator GetEnumerator()
		{
			return _queue.GetEnumerator();
		}

		public void Clear()
		{
			_queue.Clear();
			_members.Clear();
		}
	}
}
