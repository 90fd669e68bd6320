// Stands in for Plukit.Base.Lyst<T> (the maker's base library): the game's growable list. Unlike
// List<T> it exposes its backing array (Internal) so hot loops and `fixed` blocks can use it, can
// clear without zeroing, and can run on a fixed buffer lent by an allocator.
// Written from the callers in src/.
using System;
using System.Collections;
using System.Collections.Generic;

namespace Plukit.Base
{
	public class Lyst<T> : IList<T>, IReadOnlyList<T>
	{
		private T[] _items;
		private int _count;
		private bool _fixedBuffer;

		public Lyst()
		{
			_items = new T[4];
		}

		public Lyst(int capacity)
		{
			_items = new T[Math.Max(capacity, 1)];
		}

		/// <summary>The backing array; only the first Count entries are the list's.</summary>
		public T[] Internal
		{
			get { return _items; }
		}

		public int Count
		{
			get { return _count; }
		}

		public int CountInternal
		{
			get { return _count; }
		}

		public bool IsReadOnly
		{
			get { return false; }
		}

		public T this[int index]
		{
			get {
				if ((uint)index >= (uint)_count) throw new ArgumentOutOfRangeException("index");
				return _items[index];
			}
			set {
				if ((uint)index >= (uint)_count) throw new ArgumentOutOfRangeException("index");
				_items[index] = value;
			}
		}

		/// <summary>Makes room for at least capacity entries.</summary>
		public void EnsureCapacity(int capacity)
		{
			if (capacity <= _items.Length) return;
			if (_fixedBuffer) throw new InvalidOperationException("Lyst on a fixed buffer cannot grow beyond " + _items.Length + " entries.");
			int size = Math.Max(_items.Length * 2, 4);
			if (size < capacity) size = capacity;
			var bigger = new T[size];
			Array.Copy(_items, bigger, _count);
			_items = bigger;
		}

		/// <summary>Sets Count to count (growing the array as needed) so callers can fill Internal directly.</summary>
		public void Prepare_internal(int count)
		{
			EnsureCapacity(count);
			if (count < _count) Array.Clear(_items, count, _count - count);
			_count = count;
		}

		public void Add(T item)
		{
			if (_count == _items.Length) EnsureCapacity(_count + 1);
			_items[_count++] = item;
		}

		public void AddAll(IEnumerable<T> items)
		{
			var collection = items as ICollection<T>;
			if (collection != null) EnsureCapacity(_count + collection.Count);
			foreach (var item in items) Add(item);
		}

		/// <summary>Adds the items last to first.</summary>
		public void AddAllReverse(IList<T> items)
		{
			EnsureCapacity(_count + items.Count);
			for (int i = items.Count - 1; i >= 0; i--) Add(items[i]);
		}

		public void Insert(int index, T item)
		{
			if ((uint)index > (uint)_count) throw new ArgumentOutOfRangeException("index");
			if (_count == _items.Length) EnsureCapacity(_count + 1);
			if (index < _count) Array.Copy(_items, index, _items, index + 1, _count - index);
			_items[index] = item;
			_count++;
		}

		public int IndexOf(T item)
		{
			return Array.IndexOf(_items, item, 0, _count);
		}

		public bool Contains(T item)
		{
			return IndexOf(item) >= 0;
		}

		public bool Remove(T item)
		{
			int index = IndexOf(item);
			if (index < 0) return false;
			RemoveAt(index);
			return true;
		}

		public void RemoveAt(int index)
		{
			if ((uint)index >= (uint)_count) throw new ArgumentOutOfRangeException("index");
			_count--;
			if (index < _count) Array.Copy(_items, index + 1, _items, index, _count - index);
			_items[_count] = default(T);
		}

		/// <summary>Reverses the order of the entries in place.</summary>
		public void ReverseValues()
		{
			Array.Reverse(_items, 0, _count);
		}

		/// <summary>Removes count entries starting at index.</summary>
		public void RemoveRange(int index, int count)
		{
			if (index < 0 || count < 0 || index + count > _count) throw new ArgumentOutOfRangeException("index");
			if (count == 0) return;
			Array.Copy(_items, index + count, _items, index, _count - index - count);
			Array.Clear(_items, _count - count, count);
			_count -= count;
		}

		/// <summary>Removes the last count entries, copying them into target from offset on (last entry first).</summary>
		public void PopRange(T[] target, int offset, int count)
		{
			if (count < 0 || count > _count) throw new ArgumentOutOfRangeException("count");
			for (int i = 0; i < count; i++) target[offset + i] = Pop();
		}

		/// <summary>Removes and returns the last entry.</summary>
		public T Pop()
		{
			if (_count == 0) throw new InvalidOperationException("Lyst is empty.");
			_count--;
			T item = _items[_count];
			_items[_count] = default(T);
			return item;
		}

		/// <summary>Removes and returns the last entry.</summary>
		public T TakeLast()
		{
			return Pop();
		}

		/// <summary>Empties the list and clears the array, so no references are kept.</summary>
		public void Clear()
		{
			if (_count > 0) Array.Clear(_items, 0, _count);
			_count = 0;
		}

		/// <summary>Empties the list but leaves the old values in the array (cheaper for plain values).</summary>
		public void ClearDontZero()
		{
			_count = 0;
		}

		/// <summary>Keeps only the first count entries.</summary>
		public void Clip(int count)
		{
			if (count < 0) count = 0;
			if (count >= _count) return;
			Array.Clear(_items, count, _count - count);
			_count = count;
		}

		/// <summary>Runs the list on the given array, which it will not grow; the list starts empty.</summary>
		public void BindFixedBuffer(T[] buffer)
		{
			if (buffer == null) throw new ArgumentNullException("buffer");
			_items = buffer;
			_count = 0;
			_fixedBuffer = true;
		}

		/// <summary>Hands the fixed buffer back and returns the list to an own, empty array.</summary>
		public T[] ReleaseFixedBuffer()
		{
			var buffer = _items;
			_items = new T[4];
			_count = 0;
			_fixedBuffer = false;
			return buffer;
		}

		public void Sort(IComparer<T> comparer)
		{
			Array.Sort(_items, 0, _count, comparer);
		}

		public T[] ToArray()
		{
			var result = new T[_count];
			Array.Copy(_items, result, _count);
			return result;
		}

		public void CopyTo(T[] array, int arrayIndex)
		{
			Array.Copy(_items, 0, array, arrayIndex, _count);
		}

		public Enumerator GetEnumerator()
		{
			return new Enumerator(this);
		}

		IEnumerator<T> IEnumerable<T>.GetEnumerator()
		{
			return new Enumerator(this);
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return new Enumerator(this);
		}

		public struct Enumerator : IEnumerator<T>
		{
			private readonly Lyst<T> _lyst;
			private int _index;

			internal Enumerator(Lyst<T> lyst)
			{
				_lyst = lyst;
				_index = -1;
			}

			public T Current
			{
				get { return _lyst._items[_index]; }
			}

			object IEnumerator.Current
			{
				get { return Current; }
			}

			public bool MoveNext()
			{
				return ++_index < _lyst._count;
			}

			public void Reset()
			{
				_index = -1;
			}

			public void Dispose()
			{
			}
		}
	}
}
