/*
 * Stores each entity's serialised Blob in one BinBlobDb under the "entities" directory of the
 * local content directory, keyed by the entity id cast to ulong. The database is opened on first
 * use. A reader-writer lock guards only the creation and disposal of that reference. Reads
 * deserialise into a caller-owned blob and delete a record that exists but fails to parse.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Plukit.Base;
using Dornenor.Logic;
using Dornenor.Core;

namespace Dornenor.EntityStorage {
    public sealed class ChunkEntityDatabase : IDisposable {
        private BinBlobDb _entityData;
        private readonly RwLock _entityLock = new RwLock();

        public void Dispose() {
            if (_entityData != null) {
                _entityData.Dispose();
                _entityData = null;
            }

            _entityLock.Dispose();
        }

        /// <summary>
        /// Double-checked creation: a read-locked check, then a write-locked recheck that creates
        /// the database. Initialize runs outside the lock and only on the thread that created it,
        /// while every caller then calls EnsureInitialized.
        /// </summary>
        private BinBlobDb GetEntitiesDb() {
            _entityLock.EnterReadLock();
            BinBlobDb entityData;
            try {
                entityData = _entityData;
            } finally {
                _entityLock.ExitReadLock();
            }

            if (entityData == null) {
                bool createdDb = false;
                _entityLock.EnterWriteLock();
                try {
                    if (_entityData == null) {
                        const string directory = "entities";
                        var file = PathFacade.Combine(GameContext.ContentLoader.LocalContentDirectory, directory);

                        _entityData = new BinBlobDb(file, false);
                        createdDb = true;
                    }
                } finally {
                    _entityLock.ExitWriteLock();
                }

                if (createdDb) {
                    _entityData.Initialize(false);
                }
            }
            _entityData.EnsureInitialized();
            return _entityData;
        }

        public List<EntityId> GetKeys() {
            var output = new List<EntityId>();
            foreach (var key in GetEntitiesDb().Keys()) {
                output.Add(new EntityId((long)key));
            }
            return output;
        }

        /// <summary>
        /// Reads into a pooled stream. An unreadable record is removed and the exception rethrown.
        /// On success the caller owns the blob and must deallocate it; an absent record gives false
        /// and null.
        /// </summary>
        public bool TryGetEntityData(EntityId id, out Blob result) {
            var data = Allocator.MemoryStreamAllocator.Allocate(Constants.SafeLargeStreamSize);
            try {
                if (GetEntitiesDb().TryGetStream((ulong)id.Id, data)) {
                    var output = BlobAllocator.Blob(false);
                    try {
                        output.Read(data);
                        result = output;
                        return true;
                    }
                    catch {
                        // Delete bad entity data
                        GetEntitiesDb().Remove((ulong)id.Id);
                        throw;
                    }
                }
            } finally {
                Allocator.MemoryStreamAllocator.Release(ref data);
            }

            result = null;
            return false;
        }

        public void SetEntityData(EntityId key, Blob data) {
            var stream = Allocator.MemoryStreamAllocator.Allocate(1 << 20);
            data.WriteFull(stream);

            // Rewound so Set reads the serialised data from the start.
            stream.Seek(0, SeekOrigin.Begin);

            GetEntitiesDb().Set((ulong)key.Id, stream);
            Allocator.MemoryStreamAllocator.Release(ref stream);
        }

        public void RemoveEntityData(EntityId key) {
            GetEntitiesDb().Remove((ulong)key.Id);
        }

        /// <summary>
        /// Does nothing if the database was never opened, so flushing never creates it.
        /// </summary>
        public void FlushEntityData() {
            _entityLock.EnterReadLock();
            try {
                if (_entityData == null) {
                    return;
                }

                _entityData.Flush();
            } finally {
                _entityLock.ExitReadLock();
            }
        }
    }
}
