// Stands in for Plukit.Base's BlobAllocator (the maker's base library, outside this repository):
// where blobs and list entries come from. Written from the callers in src/.
using System;
using System.Collections.Generic;
using System.Threading;

namespace Plukit.Base {
	/// <summary>
	/// Hands out blobs and list entries. Blobs are left to the garbage collector: Deallocate only
	/// marks them released, so a blob still referenced elsewhere keeps its contents. The counters
	/// show how many blobs are live; Cleanup drops the spare lists kept for string internalising.
	/// An allocator instance (AcquireAllocator) is a per-use handle for reading streams.
	/// </summary>
	public sealed class BlobAllocator {
		private static long _allocated;
		private static long _released;
		private static readonly Stack<List<KeyValuePair<string, BlobEntry>>> InternalizerSpares = new Stack<List<KeyValuePair<string, BlobEntry>>>();
		private static readonly Stack<BlobAllocator> Allocators = new Stack<BlobAllocator>();

		private bool _acquired;

		private BlobAllocator() { }

		/// <summary>A new empty blob. keepMemory is a hint that the blob will be reused and grow.</summary>
		public static Blob Blob(bool keepMemory) {
			Interlocked.Increment(ref _allocated);
			return new Blob(keepMemory);
		}

		/// <summary>A new list entry with no kind yet; its first Set, Blob() or List() call gives it one.</summary>
		public static BlobEntry ListEntry() {
			return new BlobEntry();
		}

		internal static void Release(Blob blob) {
			if (blob.Deallocated) return;
			blob.Deallocated = true;
			Interlocked.Increment(ref _released);
		}

		public static BlobAllocator AcquireAllocator() {
			BlobAllocator allocator;
			lock (Allocators) {
				allocator = Allocators.Count > 0 ? Allocators.Pop() : new BlobAllocator();
			}
			allocator._acquired = true;
			return allocator;
		}

		public static void ReleaseAllocator(ref BlobAllocator allocator) {
			if (allocator == null) return;
			if (!allocator._acquired) throw new InvalidOperationException("Blob allocator released twice.");
			allocator._acquired = false;
			lock (Allocators) {
				if (Allocators.Count < 64) Allocators.Push(allocator);
			}
			allocator = null;
		}

		public Blob NewBlob(bool full) {
			if (!_acquired) throw new InvalidOperationException("Blob allocator used after release.");
			return Blob(full);
		}

		public static List<KeyValuePair<string, BlobEntry>> AcquireInternalizerSpare() {
			lock (InternalizerSpares) {
				if (InternalizerSpares.Count > 0) return InternalizerSpares.Pop();
			}
			return new List<KeyValuePair<string, BlobEntry>>();
		}

		public static void ReleaseInternalizerSpare(ref List<KeyValuePair<string, BlobEntry>> spare) {
			if (spare == null) return;
			spare.Clear();
			lock (InternalizerSpares) {
				if (InternalizerSpares.Count < 16) InternalizerSpares.Push(spare);
			}
			spare = null;
		}

		/// <summary>Drops the pooled spares; full also drops the pooled allocator handles.</summary>
		public static void Cleanup(bool full) {
			lock (InternalizerSpares) {
				InternalizerSpares.Clear();
			}
			if (full) {
				lock (Allocators) {
					Allocators.Clear();
				}
			}
		}
	}
}
