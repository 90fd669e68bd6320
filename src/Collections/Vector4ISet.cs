/*
 * Keeps a hash set of Vector4I values in two parallel arrays. _buckets holds the head slot index
 * plus one for each bucket, with zero meaning empty. _slots holds each value with its masked hash
 * and the index of the next slot in its chain. Add, Remove and Contains all clear the hash's sign
 * bit and pick a bucket by modulo, so a HashCode of -1 can only mark a freed slot, which the
 * enumerator and resizing skip. Freed slots are linked through Next and reused before new slots
 * are taken past _lastIndex. Every mutation bumps _version, which the Enumerator checks on each
 * step.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Plukit.Base;

namespace Dornenor.Collections {
	public class Vector4ISet : IEnumerable<Vector4I> {
		public int Count {
			get { return _count; }
		}

		public Vector4ISet() {
			_lastIndex = 0;
			_count = 0;
			_freeList = -1;
			_version = 0;
		}

		public Vector4ISet(int capacity) {
			_lastIndex = 0;
			_count = 0;
			_freeList = -1;
			_version = 0;
			Initialize(capacity);
		}

		/// <summary>
		/// Only slots below _lastIndex can hold values, so clearing that range and all buckets
		/// empties the set. _version is bumped even when the set was already empty.
		/// </summary>
		public void Clear() {
			if (_lastIndex > 0) {
				Array.Clear(_slots, 0, _lastIndex);

				Array.Clear(_buckets, 0, _buckets.Length);

				_lastIndex = 0;
				_count = 0;
				_freeList = -1;
			}
			_version++;
		}

		public bool Contains(Vector4I value) {
			if (_buckets != null) {
				var hashCode = (value.GetHashCode() & int.MaxValue);
				// Subtracting one turns an empty bucket (0) into -1, which ends the walk at once.
				for (var i = _buckets[hashCode % _buckets.Length] - 1; i >= 0; i = _slots[i].Next) {
					if (_slots[i].HashCode == hashCode && _slots[i].Value.Equals(value)) {
						return true;
					}
				}
			}
			return false;
		}

		public bool Remove(Vector4I value) {
			if (_buckets == null)
				return false;

			var hashCode = value.GetHashCode() & int.MaxValue;

			var bucket = hashCode % _buckets.Length;

			var previous = -1;

			// previous is the prior slot in the chain so the match can be unlinked from its
			// predecessor or from the bucket head.
			for (var i = _buckets[bucket] - 1; i >= 0; i = _slots[i].Next) {
				if (_slots[i].HashCode != hashCode || !_slots[i].Value.Equals(value)) {
					previous = i;
					continue;
				}

				// A negative previous means the match was the chain head, so the bucket must now
				// point past it.
				if (previous < 0) {
					_buckets[bucket] = _slots[i].Next + 1;
				}
				else {
					_slots[previous].Next = _slots[i].Next;
				}

				// The slot becomes the new free-list head. Its HashCode of -1 hides it from the
				// enumerator and from SetCapacity.
				_slots[i].HashCode = -1;
				_slots[i].Value = default(Vector4I);
				_slots[i].Next = _freeList;
				_count--;
				_version++;

				// With nothing left, _lastIndex drops to zero so Add refills from slot 0, and the
				// free list is discarded.
				if (_count == 0) {
					_lastIndex = 0;
					_freeList = -1;
				}
				else {
					_freeList = i;
				}

				return true;
			}
			return false;
		}

		private void Initialize(int capacity) {
			var prime = PrimeHelper.GetSizingPrime(capacity);
			_buckets = new int[prime];
			_slots = new Slot[prime];
		}

		/// <summary>
		/// Reached only when no slot is free and every array entry is in use, so _count equals
		/// _lastIndex here.
		/// </summary>
		private void IncreaseCapacity() {
			var prime = PrimeHelper.NextSizingPrime(_count);
			SetCapacity(prime);
		}

		public void EnsureCapacity(int capacity) {
			if (_slots == null || _slots.Length < capacity) {
				var prime = PrimeHelper.GetSizingPrime(capacity);
				SetCapacity(prime);
			}
		}

		/// <summary>
		/// Slot indices are kept, and only live slots are relinked into the new buckets. Freed
		/// slots keep their Next links, so the free list stays valid. newSize must be at least
		/// _lastIndex, or Array.Copy throws.
		/// </summary>
		private void SetCapacity(int newSize) {
			var newSlots = new Slot[newSize];

			if (_slots != null) {
				Array.Copy(_slots, 0, newSlots, 0, _lastIndex);
			}

			var newBuckets = new int[newSize];

			for (var i = 0; i < _lastIndex; i++) {
				if (newSlots[i].HashCode < 0)
					continue;
				var bucket = newSlots[i].HashCode % newSize;
				newSlots[i].Next = newBuckets[bucket] - 1;
				newBuckets[bucket] = i + 1;
			}

			_slots = newSlots;
			_buckets = newBuckets;
		}

		public bool Add(Vector4I value) {
			if (_buckets == null) {
				Initialize(0);
			}

			var hashCode = value.GetHashCode() & int.MaxValue;

			var bucket = hashCode % _buckets.Length;

			var chainLength = 0;

			// chainLength is used below to detect a bucket that has grown too long.
			for (var i = _buckets[hashCode % _buckets.Length] - 1; i >= 0; i = _slots[i].Next) {
				if (_slots[i].HashCode == hashCode && _slots[i].Value.Equals(value)) {
					return false;
				}
				chainLength++;
			}

			int slot;

			// Freed slots are reused first. Only when none remain does the set append at
			// _lastIndex, growing the arrays if they are full.
			if (_freeList >= 0) {
				slot = _freeList;
				_freeList = _slots[slot].Next;
			}
			else {
				if (_lastIndex == _slots.Length) {
					IncreaseCapacity();

					// The bucket count changed, so the bucket must be recomputed for the new size.
					bucket = hashCode % _buckets.Length;
				}

				slot = _lastIndex;
				_lastIndex++;
			}

			_slots[slot].HashCode = hashCode;

			_slots[slot].Value = value;

			_slots[slot].Next = _buckets[bucket] - 1;

			_buckets[bucket] = (slot + 1);

			_count++;
			_version++;

			// If the chain already held more than 100 entries, the set rehashes into about a
			// quarter more buckets; for example, 1000 buckets become 1000 + 250 + 1 = 1251.
			if (chainLength <= 100) return true;

			SetCapacity(_buckets.Length + _buckets.Length / 4 + 1);
			return true;
		}

		public Enumerator GetEnumerator() {
			return new Enumerator(this);
		}

		IEnumerator<Vector4I> IEnumerable<Vector4I>.GetEnumerator() {
			return GetEnumerator();
		}

		IEnumerator IEnumerable.GetEnumerator() {
			return GetEnumerator();
		}

		public void RemoveAllRecursive(Func<Vector4I, bool> condition) {
			if (Count == 0)
				return;

			var enumerator = GetEnumerator();

			if (!enumerator.MoveNext())
				return;

			RecursiveRemoveAll(condition, ref enumerator, 0);
		}

		/// <summary>
		/// Each level advances to the next match, keeps it in tmp, moves the enumerator on and
		/// recurses. It removes tmp only while unwinding, after MoveNext has returned false, so the
		/// version check never fires. Past depth 100, the remaining matches are collected into a
		/// Lyst and removed afterwards, which bounds the stack depth.
		/// </summary>
		private void RecursiveRemoveAll(Func<Vector4I, bool> condition, ref Enumerator enumerator, int depth) {
			if (depth > 100) {
				var toRemove = new Lyst<Vector4I>();
				do {
					if (condition(enumerator.Current)) {
						toRemove.Add(enumerator.Current);
					}
				} while (enumerator.MoveNext());

				foreach (var element in toRemove) {
					Remove(element);
				}

				return;
			}

			while (!condition(enumerator.Current)) {
				if (enumerator.MoveNext()) {
					continue;
				}

				return;
			}

			var tmp = enumerator.Current;

			if (enumerator.MoveNext()) {
				RecursiveRemoveAll(condition, ref enumerator, depth + 1);
			}

			Remove(tmp);
		}

		/// <summary>
		/// Walks slots 0 to _lastIndex in slot order and skips freed ones, so the order follows
		/// slot reuse, not insertion. Reset rewinds the position but keeps the captured version.
		/// </summary>
		public struct Enumerator : IEnumerator<Vector4I> {
			public void Reset() {
				_index = 0;
				_current = default(Vector4I);
			}

			object IEnumerator.Current => Current;

			public Vector4I Current => _current;

			internal const int DictEntry = 1;
			internal const int KeyValuePair = 2;

			internal Enumerator(Vector4ISet parent) {
				_parent = parent;
				_version = parent._version;
				_index = 0;
				_current = default(Vector4I);
			}

			public bool MoveNext() {
				// Any Add, Remove or Clear since the enumerator was created changes the parent's
				// version, and MoveNext then calls ThrowHelper.InvalidOperationException.
				if (_version != _parent._version) {
					ThrowHelper.InvalidOperationException();
				}

				while (_index < _parent._lastIndex) {
					if (_parent._slots[_index].HashCode >= 0) {
						_current = _parent._slots[_index].Value;
						_index++;
						return true;
					}

					_index++;
				}

				_index = _parent._lastIndex + 1;
				_current = default(Vector4I);
				return false;
			}

			public void Dispose() {
			}

			private readonly Vector4ISet _parent;

			private readonly int _version;

			private int _index;

			private Vector4I _current;
		}

		/// <summary>
		/// HashCode is the masked hash, or -1 for a freed slot. Next is the following index in the
		/// bucket chain or free list, with -1 at the end.
		/// </summary>
		internal struct Slot {
			internal int HashCode;

			internal Vector4I Value;

			internal int Next;
		}

		private int[] _buckets;

		private Slot[] _slots;

		private int _count;

		private int _lastIndex;

		private int _freeList;

		private int _version;
	}
}
