/*
 * Keeps one BinBlobDb per player uid, in a "player-" plus uid directory, each opened on first use
 * and cached in a dictionary. Get merges every record of a player into one blob, Set writes one
 * record under an EntityStorageKey, and Remove disposes a player's store and drops it from the
 * cache. _entityLock guards the dictionary, and _initializationLock lets Dispose wait for stores
 * still initialising. After Dispose, Get, Set, Flush and Remove throw ObjectDisposedException.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Plukit.Base;
using Dornenor.Core;

namespace Dornenor.EntityStorage {
    public sealed class EntityBlobDatabase : IDisposable {
        private readonly Dictionary<string, BinBlobDb> _storages = new Dictionary<string, BinBlobDb>();
        private readonly RwLock _entityLock = new RwLock();
        private readonly RwLock _initializationLock = new RwLock();
        private bool _disposed;

        /// <summary>
        /// A second call throws. _disposed is set first so new calls fail, and taking both write
        /// locks waits for readers already holding either lock before the stores are disposed.
        /// </summary>
        public void Dispose() {
            if (_disposed) {
                throw new Exception();
            }

            _disposed = true;

            _entityLock.EnterWriteLock();
            _initializationLock.EnterWriteLock();

            _entityLock.ExitWriteLock();
            _initializationLock.ExitWriteLock();

            foreach (var storage in _storages) {
                storage.Value.Dispose();
            }

            _storages.Clear();
            _entityLock.Dispose();
            _initializationLock.Dispose();
        }

        /// <summary>
        /// Merges every readable record into a new blob owned by the caller. Keys with no stream
        /// are skipped, and records that fail to read or merge are logged and skipped.
        /// </summary>
        public Blob Get(string uid, string username) {
            var storage = FetchDb(uid, username);

            var keys = storage.Keys();
            var output = BlobAllocator.Blob(true);

            var stream = Allocator.MemoryStreamAllocator.Allocate(Constants.SafeLargeStreamSize);

            foreach (var key in keys) {
                // The pooled stream is reused, so it is truncated before each record is read into
                // it.
                stream.SetLength(0);
                if (!storage.TryGetStream(key, stream)) {
                    continue;
                }
                var blob = BlobAllocator.Blob(false);
                try {
                    blob.Read(stream);
                    output.MergeFrom(blob, false);
                }
                catch (Exception e) {
                    Logger.LogException("Failed to read back entity blob. uid:" + uid + " username:" + username, e);
                }
                Blob.Deallocate(ref blob);
            }

            Allocator.MemoryStreamAllocator.Release(ref stream);
            return output;
        }

        /// <summary>
        /// The key's numeric value becomes the database key; the stream is rewound so Set reads
        /// from the start.
        /// </summary>
        public void Set(string uid, string username, EntityStorageKey key, Blob value) {
            var storage = FetchDb(uid, username);

            using (var stream = new MemoryStream()) {
                value.WriteFull(stream);

                stream.Seek(0, SeekOrigin.Begin);

                storage.Set((ulong)key, stream);
            }
        }

        public void Flush() {
            if (_disposed) {
                throw new ObjectDisposedException("EntityBlobDatabase");
            }

            _entityLock.EnterReadLock();
            try {
                foreach (var storage in _storages) {
                    storage.Value.Flush();
                }
            } finally {
                _entityLock.ExitReadLock();
            }
        }

        /// <summary>
        /// Throws KeyNotFoundException when the uid has no open store.
        /// </summary>
        public void Remove(string uid, string username) {
            if (_disposed) {
                throw new ObjectDisposedException("EntityBlobDatabase");
            }

            _entityLock.EnterWriteLock();
            try {
                if (!_storages.ContainsKey(uid)) {
                    throw new KeyNotFoundException("No such user database exists!");
                }
                _storages[uid].Dispose();
                _storages.Remove(uid);
            } finally {
                _entityLock.ExitWriteLock();
            }
        }

        /// <summary>
        /// Double-checked lookup: a read-locked lookup, then a write-locked recheck that creates
        /// and caches the store. A legacy "eb-" plus username directory is moved to the uid's
        /// directory when the username is valid and the old directory exists. The initialisation
        /// read lock is taken before the dictionary write lock is released and held until
        /// Initialize finishes, so Dispose blocks until initialisation completes.
        /// </summary>
        private BinBlobDb FetchDb(string uid, string username) {
            if (_disposed) {
                throw new ObjectDisposedException("EntityBlobDatabase");
            }

            _entityLock.EnterReadLock();
            BinBlobDb storage;
            try {
                _storages.TryGetValue(uid, out storage);
            } finally {
                _entityLock.ExitReadLock();
            }

            if (storage == null) {
                bool createdDb = false;
                _entityLock.EnterWriteLock();
                try {
                    if(!_storages.TryGetValue(uid, out storage)) {
                        var directory = "player-" + uid;
                        var file = PathFacade.Combine(GameContext.ContentLoader.LocalContentDirectory, directory);

                        // During an update, usernames are now used as the database names so rename the old ones if they are found.
                        if (Plukit.Base.Checks.IsValidUsername(username)) {
                            var oldDirectory = "eb-" + username;
                            var oldFile = PathFacade.Combine(GameContext.ContentLoader.LocalContentDirectory, oldDirectory);
                            if (BinBlobDb.Exists(oldFile)) {
                                BinBlobDb.Move(oldFile, file);
                            }
                        }

                        storage = new BinBlobDb(file, false);
                        createdDb = true;

                        _storages.Add(uid, storage);
                    }
                    _initializationLock.EnterReadLock();
                } finally {
                    _entityLock.ExitWriteLock();
                }

                try {
                    if (createdDb) {
                        storage.Initialize(false);
                    }
                } finally {
                    _initializationLock.ExitReadLock();
                }
            }
            storage.EnsureInitialized();
            return storage;
        }
    }
}
