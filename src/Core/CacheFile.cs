/*
 * Keeps a keyed store of precomputed values for one resource: strings, drawables, nested drawable
 * arrays, and color, vector, int and bool arrays. The store is loaded from and saved to a
 * compressed file whose path is derived from the resource name. The constructor derives that path
 * and calls Load to decode every record into _entries. It then checks the stored __version string
 * and each recorded dependency hash against current asset hashes; any failure sets _valid false,
 * records a reason and calls Clear. Callers read through the typed getters, or fill entries
 * through the setters and call Save, which writes records that Load must read back in exactly the
 * same order.
 */
using LZ4Net;
using Plukit.Base;
using Single = System.Single;
using Dornenor.Draw;
using System;
using System.Collections.Generic;
using System.IO;
using Bool=System.Boolean;

namespace Dornenor.Core
{
    using static Dornenor.Allocator;
    /// <summary>
    /// One instance serves one resource; validity is decided in the constructor, and IsValid keeps
    /// reporting that result even after Clear or Save.
    /// </summary>
    internal sealed class CacheFile
    {
        /// <summary>
        /// Full path of the cache file, derived here the same way Invalidate derives it; both Load
        /// and Save read or write this path.
        /// </summary>
        private readonly string _cacheFile;
        /// <summary>
        /// Version string the caller expects; Clear stores it under __version so that a later load
        /// can compare against it.
        /// </summary>
        private readonly string _cacheVersion;
        /// <summary>
        /// Resource the cache belongs to; Clear always records it as a dependency, and
        /// AddDependency names it in its missing-asset message.
        /// </summary>
        private readonly string _resource;

        /// <summary>
        /// Set only in the constructor and by a failing Load; neither Clear nor Save changes it, so
        /// it stays false until a new CacheFile is constructed.
        /// </summary>
        private bool _valid;
        /// <summary>
        /// Stays null while the cache is valid; every path that sets _valid to false also sets this
        /// text.
        /// </summary>
        private string _notValidReason;

        /// <summary>
        /// Save writes this as the first four bytes and Load compares it first; changing it makes
        /// every existing cache file fail to load.
        /// </summary>
        public uint Version4Signature = 21563;

        /// <summary>
        /// Values of mixed types keyed by name; on Save the runtime type of each value picks its
        /// record kind, so a value of any other type makes Save throw. The keys __version and
        /// __dependencies hold bookkeeping.
        /// </summary>
        private readonly Dictionary<string, object> _entries = new Dictionary<string, object>();

        /// <summary>
        /// Throws on a null or empty resource name. A missing file, a failed Load, or a version or
        /// hash mismatch does not throw here; it leaves the object invalid and reset by Clear,
        /// which itself throws if the resource has no asset hash.
        /// </summary>
        public CacheFile(string resource, string version)
        {
            if (resource.IsNullOrEmpty())
                throw new Exception("Failed to construct CacheFile: '" + resource + "' invalid resource name.");

            _resource = resource;
            _cacheVersion = version;
            // assetfile is used only in store-bundle mode below.
            var assetfile = GameContext.AssetBundleManager.DiskFilePath(resource);

            // Must match the path logic in Invalidate; if the two drift apart, Invalidate deletes
            // a file the constructor never reads.
            if (GameContext.StoreBundle)
                _cacheFile = assetfile + ".cache";
            else
                _cacheFile = GameContext.AssetBundleManager.DiskFilePath(resource + ".cache");

            // A missing file skips loading and the checks, and goes straight to Clear below.
            _valid = PathFacade.FileExists(_cacheFile);
            if (!_valid) _notValidReason = "CacheFile not found";

            if (_valid)
            {
                // Load catches its own exceptions and marks the cache invalid; this outer catch
                // covers anything thrown outside Load's try.
                try
                {
                    Load();
                }
                catch (Exception e)
                {
                    _valid = false;
                    _notValidReason = e.ToString();
                }

                // "nope" is only a fallback for a missing __version key, which is the case when
                // Load returned early on a bad signature or format string with _entries empty.
                if (_valid && GetString("__version", "nope") != version)
                {
                    _valid = false;
                    _notValidReason = "Cache version mismatch: expected " + version + " found " + GetString("__version", "<unknown>");
                }

            }

            if (_valid)
            {
                // Dependencies are kept as a JSON string under __dependencies, built by
                // AddDependency as a list named deps whose entries each carry a resource and a
                // hash string.
                var blob = BlobAllocator.Blob(true);

                object dependenciesRaw;
                if (_entries.TryGetValue("__dependencies", out dependenciesRaw))
                {
                    blob.ReadJson((string)dependenciesRaw);
                }

                // Each recorded hash is compared with AssetHash for the same resource now; a
                // difference means the cache was built from other input.
                var detect = blob.FetchList("deps");
                foreach (var entry in detect)
                {
                    var deps = entry.Blob();
                    var pair_resource = deps.GetString("resource");
                    var pair_hash = deps.GetString("hash");

                    var current_hash = GameContext.AssetBundleManager.AssetHash(pair_resource);
                    if (pair_hash != current_hash)
                    {
                        // A mismatch is tolerated only when Revalidate is off and
                        // Constants.IgnoreBundleOverrides is on; otherwise the first mismatch
                        // invalidates the cache and stops the scan.
                        if (GameContext.Revalidate || !Constants.IgnoreBundleOverrides)
                        {
                            _valid = false;
                            _notValidReason = "Cache dependency has a different hash.";
                            break;
                        }
                    }
                }

                // The blob comes from an allocator and is returned here; the break above still
                // reaches this line.
                Blob.Deallocate(ref blob);
            }

            // Clear leaves only __version and a dependency on _resource, so a caller can refill
            // the entries and Save straight away.
            if (!_valid)
            {
                Clear();
            }

            // Logs only when a file existed but was rejected, not when it was simply absent.
            if (PathFacade.FileExists(_cacheFile) && !_valid) {
                Logger.WriteLine("Encountered invalid/stale cache file: " + _cacheFile);
            }
        }

        /// <summary>
        /// Deletes a resource's cache file without constructing a CacheFile, so nothing is loaded;
        /// does nothing when no file exists. The path logic repeats the constructor's and must stay
        /// identical.
        /// </summary>
        public static void Invalidate(string resource)
        {
            var assetfile = GameContext.AssetBundleManager.DiskFilePath(resource);
            string cacheFile;

            if (GameContext.StoreBundle)
                cacheFile = assetfile + ".cache";
            else
                cacheFile = GameContext.AssetBundleManager.DiskFilePath(resource + ".cache");

            if (PathFacade.FileExists(cacheFile))
            {
                AtomicFile.Delete(cacheFile);
            }
        }


        /// <summary>
        /// Uses the dictionary indexer: a missing key throws KeyNotFoundException and a non-string
        /// value throws InvalidCastException. The overload below returns a default for a missing
        /// key instead.
        /// </summary>
        public string GetString(string key)
        {
            return (string)_entries[key];
        }

        /// <summary>
        /// A missing key returns default_, but a present key holding another type still throws
        /// InvalidCastException from the cast.
        /// </summary>
        public string GetString(string key, string default_)
        {
            object value;
            if (_entries.TryGetValue(key, out value))
            {
                return (string)value;
            }

            return default_;
        }

        /// <summary>
        /// Overwrites any existing value under the key, whatever its type; the same holds for every
        /// setter below.
        /// </summary>
        public void SetString(string key, string value)
        {
            _entries[key] = value;
        }

        /// <summary>
        /// Reflects the outcome of construction; false means the entries were reset by Clear and
        /// must be rebuilt before Save.
        /// </summary>
        public bool IsValid()
        {
            return _valid;
        }

        /// <summary>
        /// Like the other typed getters below, this casts the stored object, so callers must ask
        /// with the type the entry was set or loaded as. Otherwise the call throws.
        /// </summary>
        public Drawable GetDrawable(string key)
        {
            return (Drawable)_entries[key];
        }

        public void SetDrawable(string key, Drawable drawable)
        {
            _entries[key] = drawable;
        }

        public int[] GetIntArray(string key)
        {
            return (int[])_entries[key];
        }

        public void SetIntArray(string key, int[] value)
        {
            _entries[key] = value;
        }

        /// <summary>
        /// Entries loaded from CompactVertexDrawableA2 records have this type; wrappers around null
        /// mark empty slots.
        /// </summary>
        public Wrapper<Wrapper<CompactVertexDrawable>[]>[] GetCompactVertexDrawableA2(string key)
        {
            return (Wrapper<Wrapper<CompactVertexDrawable>[]>[])_entries[key];
        }

        public void SetCompactDrawableA2(string key, Wrapper<Wrapper<CompactVertexDrawable>[]>[] drawable)
        {
            _entries[key] = drawable;
        }


        public Wrapper<Wrapper<Wrapper<CompactVertexDrawable>[]>[]>[] GetCompactVertexDrawableA3(string key)
        {
            return (Wrapper<Wrapper<Wrapper<CompactVertexDrawable>[]>[]>[])_entries[key];
        }

        public void SetCompactVertexDrawableA3(string key, Wrapper<Wrapper<Wrapper<CompactVertexDrawable>[]>[]>[] drawable)
        {
            _entries[key] = drawable;
        }

        /// <summary>
        /// After loading, slots that held an empty drawable or a VertexDrawable with no vertices
        /// contain a wrapper around null.
        /// </summary>
        public Wrapper<Drawable>[] GetDrawableA1(string key)
        {
            return (Wrapper<Drawable>[])_entries[key];
        }

        public void SetDrawableA1(string key, Wrapper<Drawable>[] drawable)
        {
            _entries[key] = drawable;
        }

        public Wrapper<VertexDrawable>[] GetVertexDrawableA1(string key)
        {
            return (Wrapper<VertexDrawable>[])_entries[key];
        }

        public Wrapper<Wrapper<VertexDrawable>[]>[] GetVertexDrawableA2(string key)
        {
            return (Wrapper<Wrapper<VertexDrawable>[]>[])_entries[key];
        }

        public void SetVertexDrawableA1(string key, Wrapper<VertexDrawable>[] drawable)
        {
            _entries[key] = drawable;
        }

        public void SetVertexDrawableA2(string key, Wrapper<Wrapper<VertexDrawable>[]>[] drawable)
        {
            _entries[key] = drawable;
        }

        /// <summary>
        /// Save writes each color's PackedValue; Load reads the whole array back as raw bytes.
        /// </summary>
        public Microsoft.Xna.Framework.Color[] GetColorArray(string key)
        {
            return (Microsoft.Xna.Framework.Color[])_entries[key];
        }

        public void SetColorArray(string key, Microsoft.Xna.Framework.Color[] colors)
        {
            _entries[key] = colors;
        }

        public Vector4F[] GetVector4Array(string key)
        {
            return (Vector4F[])_entries[key];
        }

        public void SetVector4Array(string key, Vector4F[] colors)
        {
            _entries[key] = colors;
        }

        public bool[] GetBoolArray(string key)
        {
            return (bool[])_entries[key];
        }

        public void SetBoolArray(string key, bool[] bools)
        {
            _entries[key] = bools;
        }

        /// <summary>
        /// Kept as a one-element array so that it round-trips through the Vector3IArray record
        /// kind; a stored array of any other length throws here. Example: SetVector3I(k, v) stores
        /// new[]{v}, Save writes count 1 and three components, and Load rebuilds a Vector3I[1].
        /// </summary>
        public Vector3I GetVector3I(string key)
        {
            var wrapped = (Vector3I[])_entries[key];
            if (wrapped.Length != 1)
            {
                throw new Exception("Entry not of right type");
            }
            return wrapped[0];
        }

        public void SetVector3I(string key, Vector3I value)
        {
            _entries[key] = new [] { value };
        }

        /// <summary>
        /// Same one-element-array scheme as GetVector3I, round-tripping through the Vector3DArray
        /// kind as three doubles.
        /// </summary>
        public Vector3D GetVector3D(string key)
        {
            var wrapped = (Vector3D[])_entries[key];
            if (wrapped.Length != 1)
            {
                throw new Exception("Entry not of right type");
            }
            return wrapped[0];
        }

        public void SetVector3D(string key, Vector3D value)
        {
            _entries[key] = new [] { value };
        }

        /// <summary>
        /// Loaded maps come from DrawablesMap records, whose values are read with
        /// Drawable.ReadFromStream, not the empty-as-null variant.
        /// </summary>
        public Dictionary<String, Drawable> GetDrawableMap(string key)
        {
            return (Dictionary<String, Drawable>)_entries[key];
        }

        public void SetDrawableMap(string key, Dictionary<String, Drawable> value)
        {
            _entries[key] = value;
        }

        /// <summary>
        /// Decodes the whole file into _entries. The layout is a four-byte signature, a format
        /// string, the uncompressed length as a VLQ, then the compressed body filling the rest of
        /// the file. The body is a run of records, each a VLQ CacheKind followed by a key string
        /// and a kind-specific payload, ended by an Eof tag. Any exception clears _entries and
        /// marks the cache invalid.
        /// </summary>
        private unsafe void Load()
        {
            // Starts empty so that a failed or early-returning load never mixes old and new
            // entries.
            _entries.Clear();

            try
            {
                MemoryStream uncompressed;

                // A buffer size of 1 turns off FileStream's own buffering; the file is read once
                // from front to back.
                using (var file = new FileStream(_cacheFile, FileMode.Open, FileAccess.Read, FileShare.Read, 1, FileOptions.SequentialScan))
                {
                    if (file.Length == 0) throw new Exception("CacheFile '" + _cacheFile + "' is empty.");

                    // Four-byte scratch buffer used by ReadUInt and ReadVlq; each exit path below
                    // releases it.
                    var bytes = ByteAllocator.AllocateDirty(4);

                    var bytesRead = file.ReadUInt(bytes);
                    // On a signature or format mismatch the method returns without marking the
                    // cache invalid; with _entries empty, the constructor's __version check then
                    // rejects the file.
                    if (bytesRead != Version4Signature) {
                        ByteAllocator.Release(ref bytes);
                        return;
                    }

                    var versionStr = file.BetterReadString();
                    if (versionStr != "staxelcache.2") {
                        ByteAllocator.Release(ref bytes);
                        return;
                    }

                    // Used to size the output stream before decompression.
                    var uncompressedLength = file.ReadVlq(bytes);
                    ByteAllocator.Release(ref bytes);
                    // Everything after the header is the compressed body.
                    var remainder = (int)file.Remainder();

                    var compressed = MemoryStreamAllocator.Allocate(remainder);
                    file.CopyToMemoryStream(compressed, remainder);
                    
                    uncompressed = MemoryStreamAllocator.Allocate((int)uncompressedLength);

                    // These checks run after both streams are allocated; an empty body or a zero
                    // length throws here and the catch below turns it into an invalid cache.
                    if (remainder == 0) throw new Exception("Compressed cache is reported to be empty");
                    if (uncompressedLength == 0) throw new Exception("Uncompressed cache is reported to be empty");
                    // Seek returns the new position, 0, which serves as the start offset into the
                    // stream's raw buffer.
                    var seek = compressed.Seek(0, SeekOrigin.Begin);
                    Compression.Decompress(compressed.GetBuffer(), (int)seek, remainder, uncompressed);
                    MemoryStreamAllocator.Release(ref compressed);
                }

                // Rewinds so that record parsing starts at the first decompressed byte.
                uncompressed.Seek(0, SeekOrigin.Begin);

                var done = false;
                while (!done) {
                    // An unknown tag reaches the default case and throws, which invalidates the
                    // whole cache.
                    var kind = (CacheKind)(int)uncompressed.ReadVlq();
                    switch (kind) {
                        case CacheKind.Eof: {
                            done = true;
                            break;
                        }
                        case CacheKind.String: {
                            var key = uncompressed.BetterReadString();
                            var value = uncompressed.BetterReadString();
                            // Dictionary.Add throws on a repeated key, so a file with duplicate
                            // keys is rejected as a whole rather than letting one value win.
                            _entries.Add(key, value);
                            break;
                        }
                        case CacheKind.Drawable: {
                            var key = uncompressed.BetterReadString();
                            var drawable = Drawable.ReadFromStream(uncompressed);
                            _entries.Add(key, drawable);
                            break;
                        }
                        // Payload is an element count followed by that many serialized drawables;
                        // empty ones come back as null.
                        case CacheKind.DrawableA1: {
                            var key = uncompressed.BetterReadString();
                            var wrappedDrawable = new Wrapper<Drawable>[uncompressed.ReadVlq()];
                            for (var a = 0; a < wrappedDrawable.Length; a++) {
                                var drawable = Drawable.ReadFromStreamEmptyAsNull(uncompressed);

                                // VertexDrawables with zero vertices are released and stored as
                                // null, so readers see the same null as for an empty slot.
                                var vertexDrawable = drawable as VertexDrawable;
                                if (vertexDrawable != null) {
                                    if (vertexDrawable.VerticesCount == 0) {
                                        VertexDrawable.Release(ref vertexDrawable);
                                        drawable = null;
                                    }
                                }

                                wrappedDrawable[a] = new Wrapper<Drawable>(drawable);
                            }
                            _entries.Add(key, wrappedDrawable);
                            break;
                        }
                        case CacheKind.DrawableA2: {
                            var key = uncompressed.BetterReadString();
                            // Two levels: the outer count, then for each inner array its own count
                            // followed by its drawables. Example: [[d1, d2], []] is stored as 2,
                            // 2, d1, d2, 0.
                            var wrappedDrawable = new Wrapper<Wrapper<Drawable>[]>[uncompressed.ReadVlq()];
                            for (var b = 0; b < wrappedDrawable.Length; b++) {
                                var arr = new Wrapper<Drawable>[uncompressed.ReadVlq()];
                                wrappedDrawable[b] = new Wrapper<Wrapper<Drawable>[]>(arr);
                                for(var a = 0; a < arr.Length; a++){
                                    var drawable = Drawable.ReadFromStreamEmptyAsNull(uncompressed);
                                    arr[a] = new Wrapper<Drawable>(drawable);
                                }
                            }
                            _entries.Add(key, wrappedDrawable);
                            break;
                        }
                        case CacheKind.VertexDrawableA1: {
                            var key = uncompressed.BetterReadString();
                            var wrappedDrawable = new Wrapper<VertexDrawable>[uncompressed.ReadVlq()];
                            for (var a = 0; a < wrappedDrawable.Length; a++) {
                                // The cast throws if the stream holds a non-null drawable of
                                // another type, and the catch turns that into an invalid cache.
                                var drawable = (VertexDrawable)Drawable.ReadFromStreamEmptyAsNull(uncompressed);
                                wrappedDrawable[a] = new Wrapper<VertexDrawable>(drawable);
                            }
                            _entries.Add(key, wrappedDrawable);
                            break;
                        }
                        case CacheKind.VertexDrawableA2: {
                            var key = uncompressed.BetterReadString();
                            var wrappedDrawable = new Wrapper<Wrapper<VertexDrawable>[]>[uncompressed.ReadVlq()];
                            for (var b = 0; b < wrappedDrawable.Length; b++) {
                                var arr = new Wrapper<VertexDrawable>[uncompressed.ReadVlq()];
                                wrappedDrawable[b] = new Wrapper<Wrapper<VertexDrawable>[]>(arr);
                                for(var a = 0; a < arr.Length; a++){
                                    var drawable = (VertexDrawable)Drawable.ReadFromStreamEmptyAsNull(uncompressed);
                                    arr[a] = new Wrapper<VertexDrawable>(drawable);
                                }
                            }
                            _entries.Add(key, wrappedDrawable);
                            break;
                        }
                        // Three levels of counts nest as in the two-level case, with each
                        // innermost count followed directly by its drawables.
                        case CacheKind.VertexDrawableA3: {
                            var key = uncompressed.BetterReadString();
                            var wrappedDrawable =
                                new Wrapper<Wrapper<Wrapper<VertexDrawable>[]>[]>[uncompressed.ReadVlq()];
                            for (var b = 0; b < wrappedDrawable.Length; b++) {
                                var arr = new Wrapper<Wrapper<VertexDrawable>[]>[uncompressed.ReadVlq()];
                                wrappedDrawable[b] = new Wrapper<Wrapper<Wrapper<VertexDrawable>[]>[]>(arr);
                                for (var c = 0; c < arr.Length; c++) {
                                    var arr2 = new Wrapper<VertexDrawable>[uncompressed.ReadVlq()];
                                    arr[c] = new Wrapper<Wrapper<VertexDrawable>[]>(arr2);
                                    for (var a = 0; a < arr2.Length; a++) {
                                        var drawable = (VertexDrawable)Drawable.ReadFromStreamEmptyAsNull(uncompressed);
                                        arr2[a] = new Wrapper<VertexDrawable>(drawable);
                                    }
                                }
                            }
                            _entries.Add(key, wrappedDrawable);
                            break;
                        }
                        // Unlike the compact A2 and A3 kinds, elements here go through the general
                        // Drawable reader.
                        case CacheKind.CompactVertexDrawableA1: {
                            var key = uncompressed.BetterReadString();
                            var wrappedDrawable = new Wrapper<CompactVertexDrawable>[uncompressed.ReadVlq()];
                            for (var a = 0; a < wrappedDrawable.Length; a++) {
                                var drawable = (CompactVertexDrawable)Drawable.ReadFromStreamEmptyAsNull(uncompressed);
                                wrappedDrawable[a] = new Wrapper<CompactVertexDrawable>(drawable);
                            }
                            _entries.Add(key, wrappedDrawable);
                            break;
                        }
                        case CacheKind.CompactVertexDrawableA2: {
                            var key = uncompressed.BetterReadString();
                            var wrappedDrawable = new Wrapper<Wrapper<CompactVertexDrawable>[]>[uncompressed.ReadVlq()];
                            for (var b = 0; b < wrappedDrawable.Length; b++) {
                                var arr = new Wrapper<CompactVertexDrawable>[uncompressed.ReadVlq()];
                                wrappedDrawable[b] = new Wrapper<Wrapper<CompactVertexDrawable>[]>(arr);
                                for(var a = 0; a < arr.Length; a++){
                                    // Elements are read by hand, kind tag first. The tag is
                                    // followed either by a compact drawable body or by an empty
                                    // reference, which must carry length 0 and becomes null.
                                    var rawKind = uncompressed.ReadVlq();

                                    if ((DrawableKind)(int)rawKind == DrawableKind.CompactVertexDrawable) {
                                        var drawable = DefaultDrawableAllocator.CompactVertexDrawableInstanceFromStreamEmptyAsNull(uncompressed);
                                        arr[a] = new Wrapper<CompactVertexDrawable>(drawable);
                                    } else if ((DrawableKind)(int)rawKind == DrawableKind.DrawableReferenceEmpty) {
                                        var referenceLength = uncompressed.ReadVlq();
                                        if (referenceLength != 0) throw new Exception("Unsupported vertex kind :" + (DrawableKind)(int)rawKind + " len:" + referenceLength + " kind:" + kind);

                                        arr[a] = new Wrapper<CompactVertexDrawable>(null);
                                    } else {
                                        // Any other drawable kind is rejected for this record
                                        // kind.
                                        throw new Exception("Unsupported vertex kind :" + (DrawableKind)(int)rawKind + " kind:" + kind);
                                    }
                                }
                            }
                            _entries.Add(key, wrappedDrawable);
                            break;
                        }
                        // Same per-element tag handling as CompactVertexDrawableA2, one level
                        // deeper.
                        case CacheKind.CompactVertexDrawableA3: {
                            var key = uncompressed.BetterReadString();
                            var wrappedDrawable =
                                new Wrapper<Wrapper<Wrapper<CompactVertexDrawable>[]>[]>[uncompressed.ReadVlq()];
                            for (var b = 0; b < wrappedDrawable.Length; b++) {
                                var arr = new Wrapper<Wrapper<CompactVertexDrawable>[]>[uncompressed.ReadVlq()];
                                wrappedDrawable[b] = new Wrapper<Wrapper<Wrapper<CompactVertexDrawable>[]>[]>(arr);
                                for (var c = 0; c < arr.Length; c++) {
                                    var arr2 = new Wrapper<CompactVertexDrawable>[uncompressed.ReadVlq()];
                                    arr[c] = new Wrapper<Wrapper<CompactVertexDrawable>[]>(arr2);
                                    for (var a = 0; a < arr2.Length; a++) {
                                        var rawKind = uncompressed.ReadVlq();
                                        if ((DrawableKind)(int)rawKind == DrawableKind.CompactVertexDrawable) {
                                            var drawable = DefaultDrawableAllocator.CompactVertexDrawableInstanceFromStreamEmptyAsNull(uncompressed);
                                            arr2[a] = new Wrapper<CompactVertexDrawable>(drawable);
                                        } else if ((DrawableKind)(int)rawKind == DrawableKind.DrawableReferenceEmpty) {
                                            var referenceLength = uncompressed.ReadVlq();
                                            if (referenceLength != 0) throw new Exception("Unsupported vertex kind :" + (DrawableKind)(int)rawKind + " len:" + referenceLength + " kind:" + kind);

                                            arr2[a] = new Wrapper<CompactVertexDrawable>(null);
                                        } else {
                                            throw new Exception("Unsupported vertex kind :" + (DrawableKind)(int)rawKind + " kind:" + kind);
                                        }
                                    }
                                }
                            }
                            _entries.Add(key, wrappedDrawable);
                            break;
                        }
                        // Colors are copied from the stream straight into the pinned array as
                        // length elements of sizeof(Color) bytes; for example, 3 colors at 4 bytes
                        // each take 12 bytes.
                        case CacheKind.ColorArray: {
                            var key = uncompressed.BetterReadString();
                            var length = uncompressed.ReadVlq();
                            var colors = new Microsoft.Xna.Framework.Color[length];
                            fixed (Microsoft.Xna.Framework.Color* ptr = colors) {
                                uncompressed.ReadBinary(ptr, (int)(length * sizeof(Microsoft.Xna.Framework.Color)));
                            }
                            _entries.Add(key, colors);
                            break;
                        }
                        // Same raw copy for Vector4F; Save writes X, Y, Z and W as four floats per
                        // element, and this read must match that byte for byte.
                        case CacheKind.Vector4Array: {
                            var key = uncompressed.BetterReadString();
                            var length = uncompressed.ReadVlq();
                            var colors = new Vector4F[length];
                            fixed (Vector4F* ptr = colors) {
                                uncompressed.ReadBinary(ptr, (int)(length * sizeof(Vector4F)));
                            }
                            _entries.Add(key, colors);
                            break;
                        }
                        // Each vector is three VLQ integers, matching Save's per-component
                        // WriteVlq calls.
                        case CacheKind.Vector3IArray: {
                            var key = uncompressed.BetterReadString();

                            var vectors = new Vector3I[uncompressed.ReadVlq()];
                            for (var a = 0; a < vectors.Length; a++)
                            {
                                vectors[a] = new Vector3I(
                                    (int)uncompressed.ReadVlq(),
                                    (int)uncompressed.ReadVlq(),
                                    (int)uncompressed.ReadVlq());
                            }

                            _entries.Add(key, vectors);
                            break;
                        }
                        case CacheKind.Vector3DArray: {
                            var key = uncompressed.BetterReadString();

                            var vectors = new Vector3D[uncompressed.ReadVlq()];
                            for (var a = 0; a < vectors.Length; a++)
                            {
                                vectors[a] = new Vector3D(
                                    uncompressed.ReadDouble(),
                                    uncompressed.ReadDouble(),
                                    uncompressed.ReadDouble());
                            }

                            _entries.Add(key, vectors);
                            break;
                        }
                        // Payload is a count, then key and drawable pairs; a repeated map key also
                        // throws.
                        case CacheKind.DrawablesMap: {
                            var key = uncompressed.BetterReadString();

                            var length = uncompressed.ReadVlq();
                            var map = new Dictionary<string, Drawable>();
                            for (var a = 0; a < length; a++) {
                                map.Add(uncompressed.BetterReadString(), Drawable.ReadFromStream(uncompressed));
                            }

                            _entries.Add(key, map);
                            break;
                        }
                        // Count as a VLQ, then each value through ReadInt, matching Save's
                        // WriteInt per element.
                        case CacheKind.IntArray: {
                            var key = uncompressed.BetterReadString();
                            var content = new int[uncompressed.ReadVlq()];
                            for(var a = 0; a < content.Length; a++) {
                                content[a] = uncompressed.ReadInt();
                            }
                            _entries.Add(key, content);
                            break;
                        } 
                        case CacheKind.BoolArray: {
                            var key = uncompressed.BetterReadString();
                            var content = new bool[uncompressed.ReadVlq()];
                            for(var a = 0; a < content.Length; a++) {
                                content[a] = uncompressed.ReadBool();
                            }
                            _entries.Add(key, content);
                            break;
                        }
                        default: {
                            throw new ArgumentOutOfRangeException();
                        }
                    }
                }

                // The pooled output stream is returned only after parsing succeeds.
                MemoryStreamAllocator.Release(ref uncompressed);
            } catch (Exception e) {
                // All or nothing: a failure partway through discards the entries already read.
                _entries.Clear();
                _valid = false;

                // Stored as exception type and message, for example
                // System.ArgumentOutOfRangeException followed by its message.
                _notValidReason = e.GetType().FullName + ":" + e.Message;
            }
        }

        /// <summary>
        /// These values are the tags written to disk. Renumbering or reusing one makes existing
        /// files decode as the wrong kind, so a new kind needs a new value and matching cases in
        /// both Load and Save.
        /// </summary>
        private enum CacheKind
        {
            Eof = 0x0,
            String = 0x1,
            Drawable = 0x2,
            DrawableA1 = 0x3,
            VertexDrawableA1 = 0x4,
            DrawableA2 = 0x5,
            ColorArray = 0x6,
            Vector4Array = 0x7,
            Vector3IArray = 0x8,
            VertexDrawableA2 = 0x9,
            VertexDrawableA3 = 0x0A,
            DrawablesMap = 0x0B,
            Vector3DArray = 0x0C,
            CompactVertexDrawableA1 = 0x0D,
            CompactVertexDrawableA2 = 0x0E,
            CompactVertexDrawableA3 = 0x0F,
            IntArray = 0x10,
            BoolArray = 0x11
        }

        /// <summary>
        /// Serializes every entry into a memory stream, appends Eof, then writes a header and the
        /// compressed body to _cacheFile. Entries are matched by runtime type in a fixed sequence
        /// of checks, and the first hit writes its tag, key and payload. A value of an unlisted
        /// type throws before the file is written, so any existing file is left as it was.
        /// </summary>
        public void Save()
        {
            // The null drawable stands in for empty slots in every array kind and is disposed when
            // Save ends.
            using (var emptyDrawable = DefaultDrawableAllocator.NullVertexDrawable)
            using (var uncompressed = new MemoryStream())
            {
                foreach (var entry in _entries)
                {

                    if (entry.Value is string)
                    {
                        uncompressed.WriteVlq((uint)CacheKind.String);

                        uncompressed.WriteString(entry.Key);
                        uncompressed.WriteString((string)entry.Value);
                        continue;
                    }

                    var drawable = entry.Value as Drawable;
                    if (drawable != null)
                    {
                        uncompressed.WriteVlq((uint)CacheKind.Drawable);

                        uncompressed.WriteString(entry.Key);
                        drawable.WriteToStream(uncompressed);

                        continue;
                    }

                    // Null slots are written as the null drawable, so the reader still finds one
                    // element per slot.
                    var drawableA1 = entry.Value as Wrapper<VertexDrawable>[];
                    if (drawableA1 != null)
                    {
                        uncompressed.WriteVlq((uint)CacheKind.VertexDrawableA1);

                        uncompressed.WriteString(entry.Key);

                        var arrayList = drawableA1;
                        uncompressed.WriteVlq((uint)arrayList.Length);
                        foreach (var element in arrayList) {
                            var value = element.Value;
                            if (value == null) {
                                emptyDrawable.WriteToStream(uncompressed);
                            } else {
                                value.WriteToStream(uncompressed);
                            }
                        }

                        continue;
                    }

                    var drawableA3 = entry.Value as Wrapper<Wrapper<Wrapper<VertexDrawable>[]>[]>[];
                    if (drawableA3 != null) {
                        uncompressed.WriteVlq((uint)CacheKind.VertexDrawableA3);

                        uncompressed.WriteString(entry.Key);

                        var arrayList = drawableA3;
                        uncompressed.WriteVlq((uint)arrayList.Length);
                        foreach (var element in arrayList) {
                            var wrapped = element.Value;
                            uncompressed.WriteVlq((uint)wrapped.Length);
                            foreach (var element2 in wrapped) {
                                var wrapped2 = element2.Value;
                                uncompressed.WriteVlq((uint)wrapped2.Length);

                                foreach (var element3 in wrapped2) {
                                    var value3 = element3.Value;
                                    if (value3 == null) {
                                        emptyDrawable.WriteToStream(uncompressed);
                                    } else {
                                        value3.WriteToStream(uncompressed);
                                    }
                                }
                            }
                        }

                        continue;
                    }

                    var drawableA2 = entry.Value as Wrapper<Wrapper<VertexDrawable>[]>[];
                    if (drawableA2 != null) {
                        uncompressed.WriteVlq((uint)CacheKind.VertexDrawableA2);

                        uncompressed.WriteString(entry.Key);

                        var arrayList = drawableA2;
                        uncompressed.WriteVlq((uint)arrayList.Length);
                        foreach (var element in arrayList) {
                            var value = element.Value;
                            uncompressed.WriteVlq((uint)value.Length);

                            foreach (var element2 in value) {
                                var value2 = element2.Value;
                                if (value2 == null) {
                                    emptyDrawable.WriteToStream(uncompressed);
                                } else {
                                    value2.WriteToStream(uncompressed);
                                }
                            }
                        }

                        continue;
                    }

                    var compactDrawableA1 = entry.Value as Wrapper<CompactVertexDrawable>[];
                    if (compactDrawableA1 != null) {
                        uncompressed.WriteVlq((uint)CacheKind.CompactVertexDrawableA1);
                        uncompressed.WriteString(entry.Key);

                        var arrayList = compactDrawableA1;
                        uncompressed.WriteVlq((uint)arrayList.Length);
                        foreach (var element in arrayList) {
                            var value = element.Value;
                            if (value == null) {
                                emptyDrawable.WriteToStream(uncompressed);
                            } else {
                                value.WriteToStream(uncompressed);
                            }
                        }

                        continue;
                    }

                    var compactDrawableA3 = entry.Value as Wrapper<Wrapper<Wrapper<CompactVertexDrawable>[]>[]>[];
                    if (compactDrawableA3 != null) {
                        uncompressed.WriteVlq((uint)CacheKind.CompactVertexDrawableA3);
                        uncompressed.WriteString(entry.Key);

                        var arrayList = compactDrawableA3;
                        uncompressed.WriteVlq((uint)arrayList.Length);
                        foreach (var element in arrayList) {
                            var wrapped = element.Value;
                            uncompressed.WriteVlq((uint)wrapped.Length);
                            foreach (var element2 in wrapped) {
                                var wrapped2 = element2.Value;
                                uncompressed.WriteVlq((uint)wrapped2.Length);

                                foreach (var element3 in wrapped2) {
                                    var value3 = element3.Value;
                                    // In compact arrays a drawable with no vertices is also
                                    // written as the null drawable, taking the same form as an
                                    // empty slot; the plain vertex arrays above write such
                                    // drawables as they are.
                                    if (value3 == null || value3.VerticesCount == 0) {
                                        emptyDrawable.WriteToStream(uncompressed);
                                    } else {
                                        value3.WriteToStream(uncompressed);
                                    }
                                }
                            }
                        }

                        continue;
                    }

                    var compactDrawableA2 = entry.Value as Wrapper<Wrapper<CompactVertexDrawable>[]>[];
                    if (compactDrawableA2 != null) {
                        uncompressed.WriteVlq((uint)CacheKind.CompactVertexDrawableA2);

                        uncompressed.WriteString(entry.Key);

                        var arrayList = compactDrawableA2;
                        uncompressed.WriteVlq((uint)arrayList.Length);
                        foreach (var element in arrayList) {
                            var value = element.Value;
                            uncompressed.WriteVlq((uint)value.Length);

                            foreach (var element2 in value) {
                                var value2 = element2.Value;
                                if (value2 == null || value2.VerticesCount == 0) {
                                    emptyDrawable.WriteToStream(uncompressed);
                                } else {
                                    value2.WriteToStream(uncompressed);
                                }
                            }
                        }

                        continue;
                    }

                    // Generic Drawable arrays get the same null substitution; on load,
                    // VertexDrawables in them that have zero vertices are turned into null.
                    var drawableA1Wrapped = entry.Value as Wrapper<Drawable>[];
                    if (drawableA1Wrapped != null) {
                        uncompressed.WriteVlq((uint)CacheKind.DrawableA1);

                        uncompressed.WriteString(entry.Key);

                        var arrayList = drawableA1Wrapped;
                        uncompressed.WriteVlq((uint)arrayList.Length);
                        foreach(var element in arrayList) {
                            var value = element.Value;
                            if (value == null) {
                                emptyDrawable.WriteToStream(uncompressed);
                            }else{
                                value.WriteToStream(uncompressed);
                            }
                        }

                        continue;
                    }

                    var drawableA2Wrapped = entry.Value as Wrapper<Wrapper<Drawable>[]>[];
                    if (drawableA2Wrapped != null) {
                        uncompressed.WriteVlq((uint)CacheKind.DrawableA2);
                        uncompressed.WriteString(entry.Key);

                        var arrayList = drawableA2Wrapped;
                        uncompressed.WriteVlq((uint)arrayList.Length);
                        foreach(var element in arrayList) {
                            var value = element.Value;
                            uncompressed.WriteVlq((uint)value.Length);

                            foreach(var element2 in value) {
                                var value2 = element2.Value;
                                if (value2 == null) {
                                    emptyDrawable.WriteToStream(uncompressed);
                                }else{
                                    value2.WriteToStream(uncompressed);
                                }
                            }
                        }

                        continue;
                    }

                    // Writes each color's PackedValue as a uint; Load copies them back as raw
                    // bytes.
                    var colorArray = entry.Value as Microsoft.Xna.Framework.Color[];
                    if (colorArray != null) {
                        uncompressed.WriteVlq((uint)CacheKind.ColorArray);
                        uncompressed.WriteString(entry.Key);

                        uncompressed.WriteVlq((uint)colorArray.Length);
                        foreach(var element in colorArray) {
                            uncompressed.WriteUInt(element.PackedValue);
                        }

                        continue;
                    }

                    var vector4Array = entry.Value as Vector4F[];
                    if (vector4Array != null) {
                        uncompressed.WriteVlq((uint)CacheKind.Vector4Array);
                        uncompressed.WriteString(entry.Key);

                        uncompressed.WriteVlq((uint)vector4Array.Length);
                        foreach(var element in vector4Array) {
                            uncompressed.WriteFloat(element.X);
                            uncompressed.WriteFloat(element.Y);
                            uncompressed.WriteFloat(element.Z);
                            uncompressed.WriteFloat(element.W);
                        }

                        continue;
                    }

                    var vector3IArray = entry.Value as Vector3I[];
                    if (vector3IArray != null) {
                        uncompressed.WriteVlq((uint)CacheKind.Vector3IArray);
                        uncompressed.WriteString(entry.Key);

                        uncompressed.WriteVlq((uint)vector3IArray.Length);
                        foreach(var element in vector3IArray) {
                            // Components are widened to long for WriteVlq, and Load narrows them
                            // back with an int cast.
                            uncompressed.WriteVlq((long)element.X);
                            uncompressed.WriteVlq((long)element.Y);
                            uncompressed.WriteVlq((long)element.Z);
                        }

                        continue;
                    }

                    // Map values are written directly, with no null substitution.
                    var drawablesMap = entry.Value as Dictionary<String, Drawable>;
                    if (drawablesMap != null) {
                        uncompressed.WriteVlq((uint)CacheKind.DrawablesMap);
                        uncompressed.WriteString(entry.Key);

                        uncompressed.WriteVlq((uint)drawablesMap.Count);

                        foreach (var element in drawablesMap) {
                            uncompressed.WriteString(element.Key);
                            element.Value.WriteToStream(uncompressed);
                        }

                        continue;
                    }

                    var vector3DArray = entry.Value as Vector3D[];
                    if (vector3DArray != null) {
                        uncompressed.WriteVlq((uint)CacheKind.Vector3DArray);
                        uncompressed.WriteString(entry.Key);

                        uncompressed.WriteVlq((uint)vector3DArray.Length);
                        foreach (var element in vector3DArray) {
                            uncompressed.WriteDouble(element.X);
                            uncompressed.WriteDouble(element.Y);
                            uncompressed.WriteDouble(element.Z);
                        }

                        continue;
                    }

                    var intArray = entry.Value as int[];
                    if (intArray != null) {
                        uncompressed.WriteVlq((uint)CacheKind.IntArray);
                        uncompressed.WriteString(entry.Key);
                        uncompressed.WriteVlq((uint)intArray.Length);

                        foreach (var i in intArray) uncompressed.WriteInt(i);

                        continue;
                    }

                    var boolArrray = entry.Value as bool[];
                    if (boolArrray != null) {
                        uncompressed.WriteVlq((uint)CacheKind.BoolArray);
                        uncompressed.WriteString(entry.Key);
                        uncompressed.WriteVlq((uint)boolArrray.Length);

                        foreach (var i in boolArrray) uncompressed.WriteBool(i);

                        continue;
                    }

                    // The message carries the runtime type to show which value could not be
                    // stored.
                    throw new Exception("Unhandled cache type: " + entry.Value.GetType());
                }

                //! eof
                uncompressed.WriteVlq((uint)CacheKind.Eof);

                // Rewinds so that Compress reads the records from the start.
                uncompressed.Seek(0, SeekOrigin.Begin);

                // The header order here is exactly what Load reads: signature, format string,
                // uncompressed length as a VLQ, then the compressed body.
                using (var output = new MemoryStream()) {
                    output.WriteUInt(Version4Signature);
                    output.WriteString("staxelcache.2");
                    output.WriteVlq(uncompressed.Length);
                    // The LZ4 encode context comes from an allocator and is handed back right
                    // after compressing.
                    var ctx = LZ4EncodeContextAllocator.Allocate();
                    Compression.Compress(ctx, uncompressed, output);
                    LZ4EncodeContextAllocator.Release(ref ctx);
                    // Rewinds the output so that the whole buffer, header included, is written.
                    output.Seek(0, SeekOrigin.Begin);
                    AtomicFile.WriteStream(_cacheFile, output);
                }
            }

        }


        /// <summary>
        /// Rebuilds the minimal content of a fresh cache: the expected version plus a dependency on
        /// the owning resource. Throws through AddDependency when that resource has no asset hash.
        /// </summary>
        public void Clear()
        {
            _entries.Clear();
            SetString("__version", _cacheVersion);
            AddDependency(_resource);
        }

        /// <summary>
        /// Appends one resource and its current asset hash to the list stored under __dependencies,
        /// which the constructor checks on a later load. A resource added twice is listed twice.
        /// </summary>
        public void AddDependency(string resource)
        {	
        	// Drops a query-style suffix so the hash is looked up for the bare asset; for example,
        	// "a.png?x=1" becomes "a.png".
        	var overloadIndex = resource.IndexOf('?');
        	if(overloadIndex != -1) resource = resource.Substring(0, overloadIndex);

            var blob = BlobAllocator.Blob(true);

            object dependenciesRaw;
            if (_entries.TryGetValue("__dependencies", out dependenciesRaw))
            {
                // Re-parses the stored list on each call so earlier dependencies are kept; the
                // result is written back as a string, which Save stores as an ordinary String
                // record.
                blob.ReadJson((string)dependenciesRaw);
            }

            var pair = BlobAllocator.ListEntry();
            var deps = pair.Blob();
            deps.SetString("resource", resource);

            var hash = GameContext.AssetBundleManager.AssetHash(resource);
            // Throws rather than record a dependency whose hash could never match on a later load.
            if (hash.IsNullOrEmpty()) throw new Exception("Missing asset: " + resource + " requested by: " + _resource);

            deps.SetString("hash", hash);

            blob.FetchList("deps").Add(pair);

            _entries["__dependencies"] = blob.ToString();
            // The pooled blob is returned here; the JSON string already holds its content.
            Blob.Deallocate(ref blob);
        }

        /// <summary>
        /// For a name ending in .layered, loads that resource's blob and records every layer listed
        /// under layers, then records the resource itself; any other name is recorded alone.
        /// </summary>
        public static void AddDependencyHelper(CacheFile file, string dependency)
        {
            if (dependency.EndsWith(".layered")) {
                var blob = BlobResourceLoader.FetchBlob(GameContext.Resources, dependency);

                foreach(var y in blob.FetchBlob("layers").KeyValueIteratable)
                    file.AddDependency(y.Value.GetString());

                Blob.Deallocate(ref blob);
            }

            file.AddDependency(dependency);
        }

        /// <summary>
        /// Null while the cache is valid; otherwise the text explaining why the constructor
        /// rejected the file, such as a missing file, a load exception, or a version or hash
        /// mismatch.
        /// </summary>
        public string NotValidReason() {
            return _notValidReason;
        }
    }
}
