/*
 * Persists LOD chunks in binary blob databases, one per region and depth, and keeps up to 1000
 * recently used chunks in an in-memory map in front of them. Set compresses a chunk and writes it
 * unless it equals the stored one. TryGetValue checks the map, then reads the region's database,
 * and Remove deletes from both. Databases are opened on demand and cached by a packed region key,
 * and Flush writes them and disposes stale entries. The map and the database cache are each
 * accessed under their own lock.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Plukit.Base;
using Dornenor.Collections;
using Dornenor.Core;
using Dornenor.Tiles;

namespace Dornenor.Lod
{
	internal sealed class LodStorage
	{
		/// <summary>
		/// On reaching this count the whole map is released and cleared, instead of evicting single
		/// entries.
		/// </summary>
		private const int StorageDropThreshold = 1000;

		private readonly LodChunkKeyMap<LodChunk> _storage = new LodChunkKeyMap<LodChunk>();

		private readonly Int64CacheMap<BinBlobDb> _lodDbs = new Int64CacheMap<BinBlobDb>(60000, 60000, 16, 16, false);

		/// <summary>
		/// A region spans 2^(13+depth) units per axis. The cache key packs depth from bit 48 and
		/// 14-bit Y, Z and X fields at bits 32, 16 and 0, while the file name uses the region's
		/// origin. Example: depth 1 and X 40000 give shift 14, field 2 and origin 32768.
		/// </summary>
		private BinBlobDb GetRegionDb(LodChunkKey chunk)
		{
			int shift = 13 + chunk.Depth;
			long regionX = (chunk.Key.X >> shift) & 0x3FFF;
			long regionY = (chunk.Key.Y >> shift) & 0x3FFF;
			long regionZ = (chunk.Key.Z >> shift) & 0x3FFF;
			long key = (long)((ulong)chunk.Depth << 48) | (regionY << 32) | (regionZ << 16) | regionX;
			regionX = (chunk.Key.X >> shift) << shift;
			regionY = (chunk.Key.Y >> shift) << shift;
			regionZ = (chunk.Key.Z >> shift) << shift;
			BinBlobDb binBlobDb;
			// Only the thread that created the database calls Initialize, outside the lock; the
			// others go through EnsureInitialized.
			bool created = false;
			lock (_lodDbs)
			{
				if (!_lodDbs.TryGetValue(key, out binBlobDb))
				{
					created = true;
					string fileName = "lod_d".Concat(chunk.Depth.ToString(CultureInfo.InvariantCulture), "_y", regionY.ToString(CultureInfo.InvariantCulture), "_z", regionZ.ToString(CultureInfo.InvariantCulture), "_x", regionX.ToString(CultureInfo.InvariantCulture));
					string path = PathFacade.Combine(GameContext.ContentLoader.LocalContentDirectory, fileName);
					binBlobDb = new BinBlobDb(path, create: false);
					_lodDbs[key] = binBlobDb;
				}
			}
			try
			{
				if (created)
				{
					binBlobDb.Initialize(allowBackup: false);
				}
				binBlobDb.EnsureInitialized();
			}
			catch
			{
				// On failure the entry is removed only if it still maps to this instance, so the
				// next call opens it again; the exception is then rethrown.
				lock (_lodDbs)
				{
					if (_lodDbs.TryGetValue(key, out var existing) && existing == binBlobDb)
					{
						_lodDbs.Remove(key);
					}
				}
				binBlobDb.Dispose();
				throw;
			}
			return binBlobDb;
		}

		/// <summary>
		/// Returns false without writing when an equal chunk is already stored.
		/// </summary>
		public bool Set(LodChunk lodChunk)
		{
			lodChunk.Compress();
			if (TryGetValue(lodChunk.Key, out var previous))
			{
				if (lodChunk.Same(previous))
				{
					LodChunk.Release(ref previous);
					return false;
				}
				LodChunk.Release(ref previous);
			}
			ulong hash = (ulong)lodChunk.Key.Key.UniqueHash;
			MemoryStream memoryStream = Allocator.MemoryStreamAllocator.Allocate(Constants.SafeLargeStreamSize);
			// An empty chunk is written as an empty stream, overwriting earlier data for that key.
			if (!lodChunk.Empty)
			{
				lodChunk.WriteStream(memoryStream);
			}
			memoryStream.Seek(0L, SeekOrigin.Begin);
			GetRegionDb(lodChunk.Key).Set(hash, memoryStream);
			Allocator.MemoryStreamAllocator.Release(ref memoryStream);
			// This acquire belongs to the map entry stored below.
			lodChunk.Acquire();
			lock (_storage)
			{
				if (_storage.Count >= StorageDropThreshold)
				{
					foreach (KeyValuePair<LodChunkKey, LodChunk> item in _storage)
					{
						LodChunk cached = item.Value;
						LodChunk.Release(ref cached);
					}
					_storage.Clear();
				}
				else if (_storage.TryGetValue(lodChunk.Key, out var existing))
				{
					LodChunk.Release(ref existing);
				}
				_storage[lodChunk.Key] = lodChunk;
			}
			return true;
		}

		/// <summary>
		/// A hit in the map is acquired for the caller. A miss reads the database, trims the stream
		/// and caches the new chunk.
		/// </summary>
		public bool TryGetValue(LodChunkKey key, out LodChunk lodChunk)
		{
			lock (_storage)
			{
				if (_storage.TryGetValue(key, out lodChunk))
				{
					lodChunk.Acquire();
					return true;
				}
			}
			ulong hash = (ulong)key.Key.UniqueHash;
			MemoryStream memoryStream = Allocator.MemoryStreamAllocator.Allocate(Constants.SafeLargeStreamSize);
			if (!GetRegionDb(key).TryGetStream(hash, memoryStream))
			{
				Allocator.MemoryStreamAllocator.Release(ref memoryStream);
				return false;
			}
			Allocator.MemoryStreamAllocator.CompactMemoryStream(ref memoryStream);
			lodChunk = new LodChunk(key, memoryStream);
			lodChunk.Acquire();
			lock (_storage)
			{
				if (_storage.Count >= StorageDropThreshold)
				{
					foreach (KeyValuePair<LodChunkKey, LodChunk> item in _storage)
					{
						LodChunk cached = item.Value;
						LodChunk.Release(ref cached);
					}
					_storage.Clear();
				}
				else if (_storage.TryGetValue(lodChunk.Key, out var existing))
				{
					LodChunk.Release(ref existing);
				}
				_storage[lodChunk.Key] = lodChunk;
			}
			return true;
		}

		public void Flush()
		{
			lock (_lodDbs)
			{
				foreach (KeyValuePair<long, BinBlobDb> item in _lodDbs)
				{
					item.Value.Flush();
				}
				// Disposes the entries the cache reports as stale.
				while (_lodDbs.PopStale(out var stale))
				{
					stale.Dispose();
				}
			}
		}

		public void Dispose()
		{
			lock (_lodDbs)
			{
				foreach (KeyValuePair<long, BinBlobDb> item in _lodDbs)
				{
					item.Value.Dispose();
				}
				_lodDbs.Clear();
				foreach (KeyValuePair<LodChunkKey, LodChunk> entry in _storage)
				{
					LodChunk lodChunk = entry.Value;
					LodChunk.Release(ref lodChunk);
				}
				_storage.Clear();
			}
		}

		/// <summary>
		/// Deletes from the database before the map, and returns true even if the key was absent.
		/// </summary>
		public bool Remove(LodChunkKey lodChunkKey)
		{
			ulong hash = (ulong)lodChunkKey.Key.UniqueHash;
			GetRegionDb(lodChunkKey).Remove(hash);
			lock (_storage)
			{
				if (_storage.TryGetValue(lodChunkKey, out var lodChunk))
				{
					_storage.Remove(lodChunkKey);
					LodChunk.Release(ref lodChunk);
				}
			}
			return true;
		}
	}
}
