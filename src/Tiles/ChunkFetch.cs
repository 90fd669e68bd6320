/*
 * Collects chunk keys in three parallel arrays, Keys, Actives and Chunks, which share one index up
 * to Count. Chunks entries are never set by this class, only read and released. PendingCount and
 * CountActive report progress over the current entries. Clear and ReleaseChunks give held chunks
 * back: with KnownLifetime set they only drop the reference, otherwise they call Chunk.Release.
 * One cached key, checked together with the entry count, tells a caller whether the current
 * contents match that key.
 */
using System;

namespace Dornenor.Tiles
{
	public sealed class ChunkFetch
	{
		public int Count;
		public int Capacity;

		public bool RequestWithKnownLifetime = false;
		public bool KnownLifetime = false;
		public int MaxPendingRequests = -1;

		public bool[] Actives;
		public ChunkHolder[] Chunks;
		public ChunkKey[] Keys;

		public int OrderHint;

		public ChunkFetch()
		{
			Count = 0;
			Capacity = 0;
		}

		public ChunkFetch(int capacity)
		{
			Count = 0;
			Capacity = capacity;
			Actives = new bool[capacity];
			Chunks = new ChunkHolder[capacity];
			Keys = new ChunkKey[capacity];
		}

		private ChunkKey _cacheKey;

		public void Add(ChunkKey chunkKey)
		{
			// A full buffer grows before writing. A fetch built with the parameterless constructor
			// starts at Capacity 0, so its first Add always goes through Grow.
			if (Count == Capacity) Grow();
			Keys[Count] = chunkKey;
			Actives[Count] = true;
			Count++;
		}

		private void Grow()
		{
			// Capacity below 16 is raised to 16 before doubling, so the smallest grown size is 32:
			// 0 becomes 32 and 20 becomes 40. Array.Resize keeps existing entries and allocates
			// the arrays when they are still null.
			if (Capacity < 16) Capacity = 16;
			Capacity = Capacity * 2;
			Array.Resize(ref Actives, Capacity);
			Array.Resize(ref Chunks, Capacity);
			Array.Resize(ref Keys, Capacity);
		}

		public int CountActive()
		{
			var result = 0;
			for (var i = 0; i < Count; i++) if (Actives[i]) result++;
			return result;
		}

		public void Clear()
		{
			// Releases every held chunk and deactivates each entry. Keys are left in place and are
			// overwritten by later Add calls.
			for (var i = 0; i < Count; i++)
			{
				if (Chunks[i].V != null)
				{
					if (KnownLifetime)
					{
						Chunks[i].V = null;
					}
					else
					{
						Chunk.Release(ref Chunks[i].V, CT.UnknownChunkFetch);
					}
				}
				Actives[i] = false;
			}
			// Count, OrderHint and MaxPendingRequests return to their start values, while
			// KnownLifetime, RequestWithKnownLifetime and the cached key survive Clear.
			Count = 0;
			OrderHint = 0;
			MaxPendingRequests = -1;
		}

		public void PrepareScratch(int count)
		{
			// Only an empty fetch may be prepared. Reallocation discards the arrays, and arrays
			// that are already large enough are kept.
			if (Count != 0)
			{
				throw new Exception("Cannot PrepareScratch when not empty.");
			}
			if (Capacity < count)
			{
				Capacity = count;
				Actives = new bool[count];
				Chunks = new ChunkHolder[count];
				Keys = new ChunkKey[count];
			}

			OrderHint = 0;
		}

		public int PendingCount()
		{
			var result = 0;
			// An entry counts as pending while it is active and no chunk is stored for it.
			for (var i = 0; i < Count; i++)
			{
				if (Actives[i] == false) continue;
				if (Chunks[i].V == null) result++;
			}
			return result;
		}

		/// <summary>
		/// Releases chunks the same way as Clear but leaves Count, Actives and Keys intact, so the
		/// key list stays usable.
		/// </summary>
		public void ReleaseChunks()
		{
			for (var i = 0; i < Count; i++)
			{
				if (Chunks[i].V != null)
				{
					if (KnownLifetime)
					{
						Chunks[i].V = null;
					}
					else
					{
						Chunk.Release(ref Chunks[i].V, CT.UnknownChunkFetch);
					}
				}
			}
		}

		public bool CheckCached(ChunkKey key, int count)
		{
			// A hit needs the same entry count, a stored key other than the invalid sentinel, and
			// an equal UniqueHash.
			if (count != Count) return false;
			if (_cacheKey.IsInvalid()) return false;
			if (_cacheKey != key) return false;
			return true;
		}

		public void SetCached(ChunkKey key)
		{
			// The invalid sentinel is refused because CheckCached treats it as no cached key.
			if (key.IsInvalid()) throw new ArgumentException("key");
			_cacheKey = key;
		}
	}
}
