/*
 * Stores chunks in an array of hash buckets indexed by the low 18 bits of each key's UniqueHash.
 * Colliding entries are chained through Entry.Chain, and every entry is also threaded onto a
 * doubly linked recency list that runs from _head, the most recently used, to _tail. TryGetValue,
 * Set and SetIfUnset move an entry to the front through Bump. Removed or cleared entries are wiped
 * and queued on _freeList, and later inserts reuse them. The walking helpers follow Prev from
 * _head, so they go from newest to oldest.
 */
using System.Collections.Generic;
using Plukit.Base;
using Dornenor.Core;
using Dornenor.Tiles;

namespace Dornenor.Logic {
	public sealed class ChunkMruMap {
		private readonly Queue<Entry> _freeList = new Queue<Entry>();
		private readonly EntryHolder[] _localChunks = new EntryHolder[Constants.ClientLocalChunksCount];
		/// <summary>
		/// Next points toward _head and Prev toward _tail, so _head.Next and _tail.Prev are null,
		/// and both ends are null when the map is empty.
		/// </summary>
		private Entry _head;
		private Entry _tail;

		/// <summary>
		/// Counts distinct keys: it rises only when a new entry is inserted, falls in Remove and is
		/// reset by Clear.
		/// </summary>
		public int Count;

		[System.Runtime.TargetedPatchingOptOut("")]
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
		public bool TryGetValue(ChunkKey key, out Chunk chunk) {
			var hash = key.UniqueHash;

			for (var entry = _localChunks[(int)(hash & 262143L)].V; entry != null; entry = entry.Chain) {
				// Keys match by UniqueHash alone; the ChunkKey itself is never compared.
				if (entry.UniqueHash != hash) {
					continue;
				}

				chunk = entry.Chunk;
				Bump(entry);
				return true;
			}

			chunk = null;
			return false;
		}

		/// <summary>
		/// Unlinks the entry, moves _tail to the next newer entry if this one was oldest, then
		/// pushes the entry in front of _head; fresh or recycled entries have null links, so for
		/// them the unlink steps do nothing.
		/// </summary>
		private void Bump(Entry entry) {
			if (_head == entry) {
				return;
			}

			if (entry.Prev != null) {
				entry.Prev.Next = entry.Next;
			}
			if (entry.Next != null) {
				entry.Next.Prev = entry.Prev;
			}

			if (_tail == entry) {
				_tail = entry.Next;
			}

			entry.Next = null;
			entry.Prev = _head;

			if (_head != null) {
				_head.Next = entry;
			}

			_head = entry;

			if (_tail == null) {
				_tail = entry;
			}
		}

		public void Set(Chunk chunk) {
			var hash = chunk.Key.UniqueHash;
			var mapHash = (int)(hash & 262143L);
			var head = _localChunks[mapHash].V;

			var current = head;

			while (current != null) {
				if (current.UniqueHash == hash) {
					break;
				}
				current = current.Chain;
			}

			// An existing key gets the new chunk but keeps its place in the recency list.
			if (current != null) {
				current.Chunk = chunk;
			} else {
				Count++;

				if (_freeList.Count == 0) {
					current = new Entry();
				} else {
					current = _freeList.Dequeue();
				}

				current.ChunkMapHash = mapHash;
				current.UniqueHash = hash;
				current.Chunk = chunk;
				current.Chain = head;

				Bump(current);

				_localChunks[mapHash].V = current;
			}
		}

		public void Clear() {
			while (_head != null) {
				var trash = _head;
				_head = _head.Prev;

				// Nulling each entry's bucket drops whole chains at once; every chained entry is
				// also on the recency list, so all of them still reach the free list.
				_localChunks[trash.ChunkMapHash].V = null;

				trash.Chunk = null;
				trash.Chain = null;
				trash.Next = null;
				trash.Prev = null;

				_freeList.Enqueue(trash);
			}
			Count = 0;
			_tail = null;
		}

		public void Entries(Lyst<Chunk> result) {
			result.Clear();

			for (var entry = _head; entry != null; entry = entry.Prev) {
				result.Add(entry.Chunk);
			}
		}

		public bool IsEmpty() {
			return _head == null;
		}

		/// <summary>
		/// Each new key is bumped to the front as it is added, so new keys arrive reversed: a
		/// source holding A then B leaves B at _head.
		/// </summary>
		public void AddAll(ChunkMruMap source) {
			for (var entry = source._head; entry != null; entry = entry.Prev) {
				Set(entry.Chunk);
			}
		}

		public void LockAll() {
			for (var entry = _head; entry != null; entry = entry.Prev) {
				entry.Chunk.Lock();
			}
		}

		public void Remove(ChunkKey key) {
			var hash = key.UniqueHash;
			var mapHash = (int)(hash & 262143L);
			var head = _localChunks[mapHash].V;

			var current = head;
			Entry prev = null;

			while (current != null) {
				if (current.UniqueHash == hash) {
					break;
				}
				prev = current;
				current = current.Chain;
			}

			if (current != null) {
				Count--;

				if (prev != null) {
					prev.Chain = current.Chain;
				} else {
					_localChunks[mapHash].V = current.Chain;
				}

				// _head moves to the next older entry and _tail to the next newer one; removing
				// the only entry leaves both null.
				if (_head == current) {
					_head = current.Prev;
				}
				if (_tail == current) {
					_tail = current.Next;
				}

				if (current.Next != null) {
					current.Next.Prev = current.Prev;
				}
				if (current.Prev != null) {
					current.Prev.Next = current.Next;
				}

				current.Next = null;
				current.Prev = null;
				current.Chain = null;
				current.Chunk = null;

				_freeList.Enqueue(current);
			}
		}

		/// <summary>
		/// Unlike TryGetValue, this lookup does not bump the entry.
		/// </summary>
		public bool Contains(ChunkKey key) {
			var hash = key.UniqueHash;
			var mapHash = (int)(hash & 262143L);
			var head = _localChunks[mapHash].V;

			for (var current = head; current != null; current = current.Chain) {
				if (current.UniqueHash == hash) {
					return true;
				}
			}

			return false;
		}

		public IEnumerable<ChunkKey> Keys() {
			for (var entry = _head; entry != null; entry = entry.Prev) {
				yield return entry.Chunk.Key;
			}
		}

		public IEnumerable<Chunk> Values() {
			for (var entry = _head; entry != null; entry = entry.Prev) {
				yield return entry.Chunk;
			}
		}

		public int RemoveWhere(System.Func<ChunkKey, bool> func) {
			var killed = 0;
			for (var entry = _head; entry != null;) {
				// The older neighbour is read first because Remove clears entry.Prev and recycles
				// the entry.
				var next = entry.Prev;
				if (func(entry.Chunk.Key)) {
					Remove(entry.Chunk.Key);
					killed++;
				}
				entry = next;
			}
			return killed;
		}

		public bool SetIfUnset(Chunk chunk) {
			var hash = chunk.Key.UniqueHash;
			var mapHash = (int)(hash & 262143L);
			var head = _localChunks[mapHash].V;

			var current = head;

			while (current != null) {
				if (current.UniqueHash == hash) {
					break;
				}
				current = current.Chain;
			}

			if (current != null) {
				return false;
			} else {
				Count++;

				if (_freeList.Count == 0) {
					current = new Entry();
				} else {
					current = _freeList.Dequeue();
				}

				current.ChunkMapHash = mapHash;
				current.UniqueHash = hash;
				current.Chunk = chunk;
				current.Chain = head;

				Bump(current);

				_localChunks[mapHash].V = current;
			}
			return true;
		}

		public Chunk PeekTail() {
			if (_tail == null) {
				return null;
			} else {
				return _tail.Chunk;
			}
		}

		private sealed class Entry {
			public Entry Chain;
			public Chunk Chunk;
			public int ChunkMapHash;
			public Entry Next;
			public Entry Prev;
			public long UniqueHash;
		}

		private struct EntryHolder {
			public Entry V;
		}
	}
}
