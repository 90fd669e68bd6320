/*
 * Maps LodChunkKey to T using a fixed bucket array, indexed by key.Hash masked to 18 bits, where
 * each bucket heads a singly linked chain through Entry.Chain. Every entry also sits in a doubly
 * linked list starting at _head (Next/Prev), newest first, which Keys, Values, Entries, AddAll and
 * RemoveWhere walk. The struct enumerator instead scans buckets in index order. Removed and
 * cleared entries go to _freeList, and Set takes from it before allocating. A key matches on
 * ChunkKeyUniqueHash and Depth, as in LodChunkKeyComparer.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime;
using System.Runtime.CompilerServices;
using Plukit.Base;
using Dornenor.Core;

namespace Dornenor.Lod {
	internal sealed class LodChunkKeyMap<T> : IEnumerable<KeyValuePair<LodChunkKey, T>> {
		/// <summary>
		/// Keeps the low 18 bits of Hash, always giving 0..262143 even for a negative Hash; e.g.
		/// Hash 262149 goes to bucket 5. The bucket array must therefore hold at least 262144
		/// slots.
		/// </summary>
		private const int LocalChunksMask = 262143;

		private readonly Queue<Entry> _freeList = new Queue<Entry>();
		private readonly EntryHolder[] _localChunks = new EntryHolder[Constants.ClientLocalChunksCount];
		/// <summary>
		/// Newest entry of the insertion list; it is null exactly when the map is empty, which
		/// TryGetValue, TrySwapValue and IsEmpty rely on.
		/// </summary>
		private Entry _head;
		private int _count;

		public LodChunkKeyMap() {
		}

		/// <summary>
		/// Keeps capacity entries ready in the free list, so the first adds allocate nothing.
		/// </summary>
		public LodChunkKeyMap(int capacity) {
			for(var i = 0; i < capacity; i++) _freeList.Enqueue(new Entry());
		}

		/// <summary>
		/// Yields pairs in bucket order, then down each chain, not in the _head order used by Keys
		/// or AllPairs.
		/// </summary>
		public struct LckmEnumerator : IEnumerator<KeyValuePair<LodChunkKey, T>> {
			private int _index;
			private readonly LodChunkKeyMap<T> _map;
			private Entry _entry;

			public LckmEnumerator(LodChunkKeyMap<T> map) {
				_index = 0;
				_map = map;
				_entry = null;
			}

			public void Dispose() {
			}

			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			[TargetedPatchingOptOut("")]
			public bool MoveNext() {
				// The first call skips this because _entry starts null; later calls step down the
				// current chain, and only when it runs out does the loop scan later buckets.
				if(_entry != null) _entry = _entry.Chain;

				while(_entry == null) {
					// At the array's end _entry stays null, so this and every later call return
					// false.
					if(_index == _map._localChunks.Length) {
						break;
					}

					_entry = _map._localChunks[_index].V;
					_index++;
				}

				return (_entry != null);
			}

			public void Reset() {
				_index = 0;
				_entry = null;
			}

			public KeyValuePair<LodChunkKey, T> Current {
				[MethodImpl(MethodImplOptions.AggressiveInlining)]
				[TargetedPatchingOptOut("")]
				get {
					return new KeyValuePair<LodChunkKey, T>(_entry.Key, _entry.Value);
				}
			}

			object IEnumerator.Current {
				get {
					throw new Exception();
				}
			}
		}

		/// <summary>
		/// ChunkMapHash stores the bucket index so Clear can empty a slot without rehashing the
		/// key.
		/// </summary>
		private sealed class Entry {
			public Entry Chain;
			public int ChunkMapHash;
			public LodChunkKey Key;
			public Entry Next;
			public Entry Prev;
			public T Value;
		}

		private struct EntryHolder {
			public Entry V;
		}

		public int Count {
			get {
				return _count;
			}
		}

		public T this[LodChunkKey key] {
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			[TargetedPatchingOptOut("")]
			get {
				T value;
				if(!TryGetValue(key, out value)) throw new KeyNotFoundException();
				return value;
			}
			set { Set(key, value); }
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		[TargetedPatchingOptOut("")]
		public bool TryGetValue(LodChunkKey key, out T value) {
			if(_head == null) {
				value = default(T);
				return false;
			}

			// Hash only picks the bucket; the match below compares ChunkKeyUniqueHash and Depth,
			// so colliding keys share a chain.
			var hash = key.Hash & LocalChunksMask;
			var entry = _localChunks[hash].V;

			for(var chain = entry; chain != null; chain = chain.Chain) {
				if(chain.Key.ChunkKeyUniqueHash == key.ChunkKeyUniqueHash && chain.Key.Depth == key.Depth) {
					value = chain.Value;
					return true;
				}
			}

			value = default(T);
			return false;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		[TargetedPatchingOptOut("")]
		public bool TrySwapValue(LodChunkKey key, T swapValue, out T value) {
			if(_head == null) {
				value = default(T);
				return false;
			}

			var hash = key.Hash & LocalChunksMask;
			var entry = _localChunks[hash].V;

			for(var chain = entry; chain != null; chain = chain.Chain) {
				if(chain.Key.ChunkKeyUniqueHash == key.ChunkKeyUniqueHash && chain.Key.Depth == key.Depth) {
					value = chain.Value;
					chain.Value = swapValue;
					return true;
				}
			}

			value = default(T);
			return false;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		[TargetedPatchingOptOut("")]
		public void Set(LodChunkKey key, T value) {
			var hash = key.Hash & LocalChunksMask;
			var entry = _localChunks[hash].V;

			var chain = entry;

			while(chain != null) {
				if(chain.Key.ChunkKeyUniqueHash == key.ChunkKeyUniqueHash && chain.Key.Depth == key.Depth) {
					break;
				}
				chain = chain.Chain;
			}

			// An existing key only gets its Value replaced; its list position and _count stay the
			// same.
			if(chain != null) {
				chain.Value = value;
			} else {
				if(_freeList.Count == 0) chain = new Entry(); else chain = _freeList.Dequeue();
				_count++;
				chain.ChunkMapHash = hash;
				chain.Key = key;
				chain.Value = value;
				// The new entry goes to the front of both its bucket chain and the insertion list,
				// so Keys and Values yield it first.
				chain.Chain = entry;
				chain.Prev = null;
				chain.Next = _head;
				if(_head != null) _head.Prev = chain;
				_head = chain;
				_localChunks[hash].V = chain;
			}
		}

		public void Clear() {
			while(_head != null) {
				var entry = _head;
				_head = _head.Next;
				// Every non-empty bucket holds at least one listed entry, so walking the list
				// leaves all slots null. Pooled entries keep their Key but lose Value and links.
				_localChunks[entry.ChunkMapHash].V = null;
				entry.Value = default(T);
				entry.Chain = null;
				entry.Next = null;
				entry.Prev = null;
				_freeList.Enqueue(entry);
			}
			_count = 0;
		}

		public void Entries(Lyst<T> result) {
			result.Clear();
			var entry = _head;
			while(entry != null) {
				result.Add(entry.Value);
				entry = entry.Next;
			}
		}

		public bool IsEmpty() {
			return _head == null;
		}

		/// <summary>
		/// Present keys take the source's values. The source is walked newest first and each new
		/// key is put at the head, so new keys end up in reverse source order.
		/// </summary>
		public void AddAll(LodChunkKeyMap<T> source) {
			var entry = source._head;
			while(entry != null) {
				Set(entry.Key, entry.Value);
				entry = entry.Next;
			}
		}

		public void AssignFrom(LodChunkKeyMap<T> source) {
			Clear();
			AddAll(source);
		}

		/// <summary>
		/// Tracks the predecessor in the bucket chain so the match can be unlinked, then unlinks it
		/// from the insertion list; a missing key does nothing.
		/// </summary>
		public void Remove(LodChunkKey key) {
			var hash = key.Hash & LocalChunksMask;
			var entry = _localChunks[hash].V;

			var forwardChain = entry;
			Entry prevChain = null;
			while(forwardChain != null) {
				if(forwardChain.Key.ChunkKeyUniqueHash == key.ChunkKeyUniqueHash && forwardChain.Key.Depth == key.Depth) {
					break;
				}
				prevChain = forwardChain;
				forwardChain = forwardChain.Chain;
			}

			if(forwardChain != null) {
				if(prevChain != null) {
					prevChain.Chain = forwardChain.Chain;
				} else {
					_localChunks[hash].V = forwardChain.Chain;
				}
				if(_head == forwardChain) _head = forwardChain.Next;
				if(forwardChain.Next != null) forwardChain.Next.Prev = forwardChain.Prev;
				if(forwardChain.Prev != null) forwardChain.Prev.Next = forwardChain.Next;
				forwardChain.Next = null;
				forwardChain.Prev = null;
				forwardChain.Chain = null;
				// Clearing Value stops pooled entries from keeping stored objects reachable.
				forwardChain.Value = default(T);
				_freeList.Enqueue(forwardChain);
				_count--;
			}
		}

		public bool ContainsKey(LodChunkKey key) {
			return Contains(key);
		}

		/// <summary>
		/// Like Set, but a key already present throws.
		/// </summary>
		public void Add(LodChunkKey key, T value) {
			// Throws ArgumentException whose message includes the key when it is already present.
			if(Contains(key)) throw new ArgumentException("Key already present: " + key);
			Set(key, value);
		}

		public bool Contains(LodChunkKey key) {
			var hash = key.Hash & LocalChunksMask;
			var entry = _localChunks[hash].V;

			for(var chain = entry; chain != null; chain = chain.Chain) {
				if(chain.Key.ChunkKeyUniqueHash == key.ChunkKeyUniqueHash && chain.Key.Depth == key.Depth) return true;
			}
			return false;
		}

		public IEnumerable<LodChunkKey> Keys() {
			var entry = _head;
			while(entry != null) {
				yield return entry.Key;
				entry = entry.Next;
			}
		}

		public IEnumerable<T> Values() {
			var entry = _head;
			while(entry != null) {
				yield return entry.Value;
				entry = entry.Next;
			}
		}

		public void RemoveWhere(Func<LodChunkKey, bool> func) {
			var entry = _head;
			while(entry != null) {
				// Next is read first because Remove clears entry.Next.
				var next = entry.Next;
				if(func(entry.Key)) Remove(entry.Key);
				entry = next;
			}
		}

		public IEnumerable<KeyValuePair<LodChunkKey, T>> AllPairs() {
			var entry = _head;
			while(entry != null) {
				yield return new KeyValuePair<LodChunkKey, T>(entry.Key, entry.Value);
				entry = entry.Next;
			}
		}

		public IEnumerable<LodChunkKey> AllKeysWhere(Func<KeyValuePair<LodChunkKey, T>, bool> func) {
			var entry = _head;
			while(entry != null) {
				// Next is read before yielding, so removing the yielded key during enumeration
				// does not end the walk.
				var next = entry.Next;
				if(func(new KeyValuePair<LodChunkKey, T>(entry.Key, entry.Value))) yield return entry.Key;
				entry = next;
			}
		}

		/// <summary>
		/// Removes while enumerating by holding each matching key on the call stack and removing it
		/// only after the enumerator has moved past. Matches at A, C and E are held by three
		/// frames, then removed E, C, A on unwind.
		/// </summary>
		public void RemoveAllRecursive(Func<KeyValuePair<LodChunkKey, T>, bool> condition) {
			if(IsEmpty()) return;

			var enumerator = GetEnumerator();

			if(!enumerator.MoveNext()) return;

			RecursiveRemoveAll(condition, ref enumerator, 0);
		}

		private void RecursiveRemoveAll(Func<KeyValuePair<LodChunkKey, T>, bool> condition, ref LckmEnumerator enumerator, int depth) {
			// Past depth 100 it stops recursing, collects the remaining matches in a list and
			// removes them after the walk, so the stack never exceeds about 102 frames.
			if(depth > 100) {
				var chunks = new List<LodChunkKey>();
				while(true) {
					if(condition(enumerator.Current)) {
						chunks.Add(enumerator.Current.Key);
					}
					if(!enumerator.MoveNext()) {
						break;
					}
				}
				foreach(var removal in chunks) Remove(removal);
			} else {
				while(!condition(enumerator.Current)) {
					// Reaching the end returns; matches held by outer frames are removed as the
					// stack unwinds.
					if(!enumerator.MoveNext()) return;
				}

				var current = enumerator.Current.Key;

				// If the match was the last entry, MoveNext is false and there is no deeper call.
				if(enumerator.MoveNext()) RecursiveRemoveAll(condition, ref enumerator, depth + 1);

				Remove(current);
			}
		}

		public LckmEnumerator GetEnumerator() {
			return new LckmEnumerator(this);
		}

		IEnumerator<KeyValuePair<LodChunkKey, T>> IEnumerable<KeyValuePair<LodChunkKey, T>>.GetEnumerator() {
			return new LckmEnumerator(this);
		}

		IEnumerator IEnumerable.GetEnumerator() {
			throw new Exception();
		}
	}
}
