/*
 * Holds one 8×8×8 block of 512 tiles and two per-tile lighting layers, lighting and emissive. Each
 * layer is stored either as a 512-entry array or, when all entries are equal, as a single value
 * with the array left null. Readers either serve the single value or index the array as y<<6 |
 * z<<3 | x, relative to Key. Writers expand a collapsed layer on the first differing value, and
 * Write, SetLighting and MaxLighting stamp Tag with Environment.TickCount. Serialize and
 * Deserialize move chunks to and from a versioned stream, LZ4-compressing full arrays and using a
 * short compact record when all three layers are uniform. Arrays and the chunk itself come from
 * and return to Allocator pools under an interlocked reference count: InitialAcquire once, Acquire
 * for each extra holder, and Release for each.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime;
using System.Runtime.CompilerServices;
using System.Threading;
using LZ4Net;
using Plukit.Base;
using Plukit.Base.Platform;
using Dornenor.Draw;
using Dornenor.WorldGen;

namespace Dornenor.Tiles {
    /// <summary>
    /// The three layers share one scheme. When an array field (_tiles, _lighting, _emissive) is
    /// null, the matching singular field is the value of every one of the 512 tiles. When the array
    /// is non-null it holds the values, and the singular field may be stale.
    /// </summary>
    public sealed class Chunk {
        /// <summary>
        /// Format version written at the head of the full, non-compact record. Deserialize also
        /// reads versions 5, 6 and 7 and the compact version 9.
        /// </summary>
        private const int CurrentVersion = 8;
        /// <summary>
        /// Written into every full record. DeserializeV8 compares the stored value against it and
        /// moves chunks saved with an older lighting version from Lighted to Generated.
        /// </summary>
        private const int LightingVersion = 105;
        /// <summary>
        /// One tile per position in y&lt;&lt;6 | z&lt;&lt;3 | x order, 512 entries, or null when
        /// all tiles equal _singular. Example: local x=3, y=2, z=5 is 2*64 + 5*8 + 3 = 171.
        /// </summary>
        private ChunkTile[] _tiles;
        /// <summary>
        /// Per-tile lighting with the same layout and null convention as _tiles, backed by
        /// _singularLighting. Its A channel is what CopyRayLights, MatchRayLights and
        /// WriteRayLights read and write.
        /// </summary>
        private TileLight[] _lighting;
        /// <summary>
        /// Per-tile emissive lighting with the same layout and null convention, backed by
        /// _singularEmissive.
        /// </summary>
        private TileLight[] _emissive;

        /// <summary>
        /// Value of every tile while _tiles is null. Simplify and Serialize overwrite it with
        /// _tiles[0] even when the array stays.
        /// </summary>
        private ChunkTile _singular;
        private TileLight _singularLighting;
        private TileLight _singularEmissive;

        /// <summary>
        /// Changed only through Interlocked in InitialAcquire, Acquire and Release. Reaching 0 in
        /// Release hands the chunk and its arrays back to the allocators.
        /// </summary>
        private int _refcount;

        /// <summary>
        /// World position of the chunk's minimum corner. Positions are made local by subtracting
        /// Key.X, Key.Y and Key.Z, and each local offset must fall in 0..7.
        /// </summary>
        public ChunkKey Key = ChunkKey.Invalid;

        /// <summary>
        /// Set to the tick count when Write or the lighting setters change content, and on loading
        /// version 8 and 9 records. It is 0 after loading versions 5 to 7 and is copied by
        /// MakeNewRevision.
        /// </summary>
        public long Tag { get; private set; }

        /// <summary>
        /// Set by BumpIt and on loading version 8 and 9 records, and copied by MakeNewRevision. Not
        /// persisted: the full format writes 0 in its place and the readers discard that field.
        /// </summary>
        public long Bump { get; private set; }

        /// <summary>
        /// Public and not guarded by Lock. On load it passes through RemapLevel and the
        /// version-specific migrations.
        /// </summary>
        public ChunkGenerationLevel GenerationLevel;

        /// <summary>
        /// Clears the three singular values only. Existing arrays stay and still take precedence on
        /// reads. Lock is not checked here.
        /// </summary>
        public void MakeZero() {
            this._singular.Data = 0;
            this._singularEmissive.Lighting.PackedValue = 0;
            this._singularLighting.Lighting.PackedValue = 0;
        }

        /// <summary>
        /// Set once by Lock. MakeNewRevision gives the new chunk false, and ReleaseResources clears
        /// it.
        /// </summary>
        private bool _locked;

        /// <summary>
        /// After a lock, writing will throw.
        /// - This controls memory structure modification (compression)
        ///   and also line-of-play modifications (lighting, etc).
        /// - Merely prevents writing, does no barring in regard to thread
        ///    consistency.
        /// </summary>
        public void Lock() {
            // The monitor only makes two racing Lock calls see each other, so one succeeds and the
            // other throws. The methods that check _locked read it without taking the monitor.
            lock (this) {
                if (this._locked) {
                    throw new Exception("Chunk locked");
                }
                this._locked = true;
            }
        }

        /// <summary>
        /// Collapses each layer whose 512 entries are all equal into its singular field, and
        /// returns true if at least one layer collapsed.
        /// </summary>
        public bool Simplify() {
            if (this._locked) {
                throw new Exception("Chunk locked");
            }
            var simplified = false;
            if (this._tiles != null) {
                var skip = true;
                // The singular field is refreshed from entry 0 before the scan, so it changes even
                // when the layer turns out not to be uniform.
                this._singular = this._tiles[0];
                var data = this._singular.Data;
                for (var i = 0; i < 512; i++) {
                    if (this._tiles[i].Data != data) {
                        skip = false;
                        break;
                    }
                }
                if (skip) {
                    this._tiles = null;
                    simplified = true;
                }
            }
            // Lighting and emissive follow the same rule, compared by PackedValue.
            if (this._lighting != null) {
                var skip = true;
                this._singularLighting = this._lighting[0];
                var lt = this._singularLighting.Lighting.PackedValue;
                for (var i = 0; i < 512; i++) {
                    if (this._lighting[i].Lighting.PackedValue != lt) {
                        skip = false;
                        break;
                    }
                }
                if (skip) {
                    this._lighting = null;
                    simplified = true;
                }
            }
            if (this._emissive != null) {
                var skip = true;
                this._singularEmissive = this._emissive[0];
                var lt = this._singularEmissive.Lighting.PackedValue;
                for (var i = 0; i < 512; i++) {
                    if (this._emissive[i].Lighting.PackedValue != lt) {
                        skip = false;
                        break;
                    }
                }
                if (skip) {
                    this._emissive = null;
                    simplified = true;
                }
            }
            return simplified;
        }

        /// <summary>
        /// Maps the three dummy levels to BaseTerrain, Grassify and GroundDecoration. Every other
        /// level is returned unchanged.
        /// </summary>
        public static ChunkGenerationLevel RemapLevel(ChunkGenerationLevel level) {
            switch (level) {
                case ChunkGenerationLevel.Dummy1:
                    level = ChunkGenerationLevel.BaseTerrain;
                    break;
                case ChunkGenerationLevel.Dummy2:
                    level = ChunkGenerationLevel.Grassify;
                    break;
                case ChunkGenerationLevel.Dummy3:
                    level = ChunkGenerationLevel.GroundDecoration;
                    break;
            }
            return level;
        }

        /// <summary>
        /// Reads a VLQ length and rejects it if it is negative after the cast or longer than the
        /// bytes left after Position. This keeps the decoders below from being handed a length
        /// beyond the stream's remaining data.
        /// </summary>
        private static long ReadCompressedLength(MemoryStream stream) {
            var length = (long)stream.ReadVlqu();
            if (length < 0 || length > stream.Length - stream.Position) {
                throw new Exception("Compressed chunk data length exceeds stream: " + length);
            }
            return length;
        }

        /// <summary>
        /// Dispatches on the leading VLQ version, read from the stream's current Position. Versions
        /// 5 to 8 are full formats and 9 is the compact single-value record from Serialize. A
        /// zero-length stream and any other version throw.
        /// </summary>
        public static Chunk Deserialize(ChunkKey key, MemoryStream stream) {
            if (stream.Length == 0) {
                throw new Exception("Empty stream does not encode a chunk");
            }
            var version = stream.ReadVlq();
            if (version == 5L) {
                return DeserializeV5(key, stream);
            }
            if (version == 6L) {
                return DeserializeV6(key, stream);
            }
            if (version == 7L) {
                return DeserializeV7(key, stream);
            }
            if (version == 8L) {
                return DeserializeV8(key, stream);
            }
            if (version == 9L) {
                return DeserializeV9Compact(key, stream);
            }
            throw new Exception("Chunk with unsupported version found(5-8): " + version);
        }

        /// <summary>
        /// Oldest format: level, two ignored VLQs, then tiles only. The tiles are one value or an
        /// LZ4 block read as a byte array, decoded into a pooled byte buffer and copied into a
        /// fresh tile array. Lighting and emissive keep whatever singular values the allocated
        /// chunk has.
        /// </summary>
        private static unsafe Chunk DeserializeV5(ChunkKey key, MemoryStream stream) {
            Chunk chunk = Allocator.AllocateChunk(key, CT.Unknown);
            // Stored levels pass through RemapLevel, and any level above 9999 is later replaced by
            // Generated.
            chunk.GenerationLevel = RemapLevel((ChunkGenerationLevel)stream.ReadVlq());
            stream.ReadVlq(); // Unused bump
            stream.ReadVlq(); // Unused tag
            // 1 marks a uniform chunk followed by one VLQU tile value. Any other value means a
            // length-prefixed compressed array follows.
            var single = stream.ReadVlq();
            if (single == 1) {
                chunk._singular = new ChunkTile(stream.ReadVlquUint());
            } else {
                var bytes = stream.ReadBytes();
                // The decoded size is fixed at 512 ChunkTile structs. The pooled byte buffer goes
                // back to ByteAllocator after the copy.
                var len = sizeof(ChunkTile) * 512;
                var target = Allocator.ByteAllocator.AllocateDirty(len);
                LZ4Codec.Decode32(bytes, 0, bytes.Length, target, 0, len);
                chunk._tiles = Allocator.ChunkTileAllocator.AllocateDirty();
                fixed (void* dest = &chunk._tiles[0]) {
                    MemOps.CopyBinary(dest, target, len);
                }
                Allocator.ByteAllocator.Release(ref target);
            }
            if ((int)chunk.GenerationLevel > 9999) {
                /* Migration from dummy levels */
                chunk.GenerationLevel = ChunkGenerationLevel.Generated;
            }
            // Versions 5 to 7 carry no usable tag, so Tag starts at 0.
            chunk.Tag = 0;
            return chunk;
        }

        /// <summary>
        /// Same field layout as version 5, but compressed tiles are decoded straight from the
        /// stream's backing array into the pinned tile array, with no intermediate byte array.
        /// </summary>
        private static unsafe Chunk DeserializeV6(ChunkKey key, MemoryStream stream) {
            Chunk chunk = Allocator.AllocateChunk(key, CT.Unknown);
            chunk.GenerationLevel = RemapLevel((ChunkGenerationLevel)stream.ReadVlq());
            stream.ReadVlq(); // Unused bump
            stream.ReadVlq(); // Unused tag
            var single = stream.ReadVlq();
            if (single == 1) {
                chunk._singular = new ChunkTile(stream.ReadVlquUint());
            } else {
                // buffer is the MemoryStream's backing array, and the compressed block starts at
                // Position plus this offset once the length has been read. Position is then moved
                // past the block so the next field lines up.
                var offset = stream.Seek(0, SeekOrigin.Current) - stream.Position;
                var buffer = stream.GetBuffer();
                var x = ReadCompressedLength(stream);
                var uncompressedSize = sizeof(ChunkTile) * 512;
                chunk._tiles = Allocator.ChunkTileAllocator.AllocateDirty();
                // Pinning both the source buffer and the destination array lets Decode32 work on
                // raw pointers. The pins end with the fixed blocks.
                fixed (byte* src = &buffer[(int)(stream.Position+offset)]) {
                    fixed (void* dest = &chunk._tiles[0]) {
                        LZ4Codec.Decode32(src, (int)x, (byte*)dest, uncompressedSize);
                    }
                }
                stream.Position += x;
            }
            if ((int)chunk.GenerationLevel > 9999) {
                chunk.GenerationLevel = ChunkGenerationLevel.Generated;
            }
            chunk.Tag = 0;
            return chunk;
        }

        /// <summary>
        /// Decodes exactly as DeserializeV6 does.
        /// </summary>
        private static unsafe Chunk DeserializeV7(ChunkKey key, MemoryStream stream) {
            Chunk chunk = Allocator.AllocateChunk(key, CT.Unknown);
            chunk.GenerationLevel = RemapLevel((ChunkGenerationLevel)stream.ReadVlq());
            stream.ReadVlq(); // Unused bump
            stream.ReadVlq(); // Unused tag
            var single = stream.ReadVlq();
            if (single == 1) {
                chunk._singular = new ChunkTile(stream.ReadVlquUint());
            } else {
                var offset = stream.Seek(0, SeekOrigin.Current) - stream.Position;
                var buffer = stream.GetBuffer();
                var x = ReadCompressedLength(stream);
                var uncompressedSize = sizeof(ChunkTile) * 512;
                chunk._tiles = Allocator.ChunkTileAllocator.AllocateDirty();
                fixed (byte* src = &buffer[(int)(stream.Position + offset)]) {
                    fixed (void* dest = &chunk._tiles[0]) {
                        LZ4Codec.Decode32(src, (int)x, (byte*)dest, uncompressedSize);
                    }
                }
                stream.Position += x;
            }
            if ((int)chunk.GenerationLevel > 9999) {
                chunk.GenerationLevel = ChunkGenerationLevel.Generated;
            }
            chunk.Tag = 0;
            return chunk;
        }

        /// <summary>
        /// Current full format: level, lighting version, an ignored bump, then tiles, lighting and
        /// emissive. Each of the three is a 1 flag plus one value, or a compressed 512-entry block.
        /// </summary>
        private static unsafe Chunk DeserializeV8(ChunkKey key, MemoryStream stream) {
            var chunk = Allocator.AllocateChunk(key, CT.Unknown);

            chunk.GenerationLevel = RemapLevel((ChunkGenerationLevel)stream.ReadVlq());
            // Compared with LightingVersion only after all three layers have been read.
            var lighingVersion = stream.ReadVlq();
            stream.ReadVlq(); // Unused bump
            {
                // Tiles
                var single = stream.ReadVlq();
                if (single == 1) {
                    chunk._singular = new ChunkTile(stream.ReadVlquUint());
                } else {
                    var offset = stream.Seek(0, SeekOrigin.Current) - stream.Position;
                    var buffer = stream.GetBuffer();
                    var x = ReadCompressedLength(stream);
                    var uncompressedSize = sizeof(ChunkTile) * 512;
                    chunk._tiles = Allocator.ChunkTileAllocator.AllocateDirty();
                    fixed (byte* src = &buffer[(int)(stream.Position + offset)]) {
                        fixed (void* dest = &chunk._tiles[0]) {
                            LZ4Codec.Decode32(src, (int)x, (byte*)dest, uncompressedSize);
                        }
                    }
                    stream.Position += x;
                }
            }

            {
                // Lighting
                var single = stream.ReadVlq();
                if (single == 1) {
                    // A uniform lighting value is stored as the raw bytes of one TileLight struct
                    // and read straight into the field, so the struct's memory layout is part of
                    // the format.
                    fixed (void* ptr = &chunk._singularLighting) {
                        stream.ReadBinary(ptr, sizeof(TileLight));
                    }
                } else {
                    var offset = stream.Seek(0, SeekOrigin.Current) - stream.Position;
                    var buffer = stream.GetBuffer();
                    var x = ReadCompressedLength(stream);
                    var uncompressedSize = sizeof(TileLight) * 512;
                    chunk._lighting = Allocator.TileLightAllocator.AllocateDirty();
                    fixed (byte* src = &buffer[(int)(stream.Position + offset)]) {
                        fixed (void* dest = &chunk._lighting[0]) {
                            LZ4Codec.Decode32(src, (int)x, (byte*)dest, uncompressedSize);
                        }
                    }
                    stream.Position += x;
                }
            }

            {
                // Emissive
                var single = stream.ReadVlq();
                if (single == 1) {
                    fixed (void* ptr = &chunk._singularEmissive) {
                        stream.ReadBinary(ptr, sizeof(TileLight));
                    }
                } else {
                    var offset = stream.Seek(0, SeekOrigin.Current) - stream.Position;
                    var buffer = stream.GetBuffer();
                    var x = ReadCompressedLength(stream);
                    var uncompressedSize = sizeof(TileLight) * 512;
                    chunk._emissive = Allocator.TileLightAllocator.AllocateDirty();
                    fixed (byte* src = &buffer[(int)(stream.Position + offset)]) {
                        fixed (void* dest = &chunk._emissive[0]) {
                            LZ4Codec.Decode32(src, (int)x, (byte*)dest, uncompressedSize);
                        }
                    }
                    stream.Position += x;
                }
            }

            /* Migration */
            if (lighingVersion < LightingVersion && chunk.GenerationLevel == ChunkGenerationLevel.Lighted) {
                // Example: a Lighted chunk stored with lighting version 104 loads as Generated,
                // while one stored with 105 stays Lighted.
                chunk.GenerationLevel = ChunkGenerationLevel.Generated;
            }
            // Loaded chunks count as freshly changed: Tag and Bump both take the current tick
            // count.
            chunk.Tag = Environment.TickCount;
            chunk.Bump = chunk.Tag;
            return chunk;
        }

        /// <summary>
        /// Reads the compact record: one compact level byte, a grey light byte copied to R, G and
        /// B, a ray byte put in A, and a VLQU tile value. Emissive is zero in this form, matching
        /// the condition Serialize checks before writing it.
        /// </summary>
        private static Chunk DeserializeV9Compact(ChunkKey key, MemoryStream stream) {
            var chunk = Allocator.AllocateChunk(key, CT.Unknown);
            // UnpackCompact reverses the MakeCompact byte that Serialize writes.
            chunk.GenerationLevel = ChunkGenerationLevelHelper.UnpackCompact((ChunkGenerationLevelCompact)stream.ReadByte());
            var light = (byte)stream.ReadByte();
            var ray = (byte)stream.ReadByte();
            var lighting = TileLight.Zero;
            lighting.Lighting.R = light;
            lighting.Lighting.G = light;
            lighting.Lighting.B = light;
            lighting.Lighting.A = ray;
            chunk._singularLighting = lighting;
            chunk._singularEmissive = TileLight.Zero;
            chunk._singular = new ChunkTile(stream.ReadVlquUint());
            chunk.Tag = Environment.TickCount;
            chunk.Bump = chunk.Tag;
            return chunk;
        }

        /// <summary>
        /// Returns a new pooled stream positioned at 0, which the caller owns. Each layer is first
        /// scanned for uniformity, which also refreshes its singular field from entry 0. An array
        /// whose entries are all equal is therefore written as a single value but kept in memory.
        /// </summary>
        public unsafe MemoryStream Serialize() {
            var singular = true;
            if (this._tiles != null) {
                this._singular = this._tiles[0];
                var data = this._singular.Data;
                for (var i = 0; i < 512; i++) {
                    if (this._tiles[i].Data != data) {
                        singular = false;
                        break;
                    }
                }
            }
            var singularlighting = true;
            if (this._lighting != null) {
                this._singularLighting = this._lighting[0];
                var lt = this._singularLighting.Lighting.PackedValue;
                for (var i = 0; i < 512; i++) {
                    if (this._lighting[i].Lighting.PackedValue != lt) {
                        singularlighting = false;
                        break;
                    }
                }
            }
            var singularemissive = true;
            if (this._emissive != null) {
                this._singularEmissive = this._emissive[0];
                var lt = this._singularEmissive.Lighting.PackedValue;
                for (var i = 0; i < 512; i++) {
                    if (this._emissive[i].Lighting.PackedValue != lt) {
                        singularemissive = false;
                        break;
                    }
                }
            }
            var stream = Allocator.MemoryStreamAllocator.Allocate(65536);
            // The compact version 9 form needs all three layers uniform, grey lighting (R == G ==
            // B) and zero emissive; otherwise the full version 8 record follows. Example: lighting
            // R=G=B=40 and A=12 with zero emissive writes 9, the level byte, 40, 12 and the tile
            // VLQU.
            if (singular && singularlighting && singularemissive) {
                if (this._singularLighting.Lighting.R == this._singularLighting.Lighting.G &&
                    this._singularLighting.Lighting.G == this._singularLighting.Lighting.B &&
                    this._singularEmissive.Lighting.PackedValue == 0) {
                    stream.WriteVlq(9);
                    // Only the compact form of the level fits in this byte. DeserializeV9Compact
                    // reverses it with UnpackCompact.
                    stream.WriteByte((byte) ChunkGenerationLevelHelper.MakeCompact(GenerationLevel));
                    stream.WriteByte(this._singularLighting.Lighting.R);
                    stream.WriteByte(this._singularLighting.Lighting.A);
                    stream.WriteVlqu(this._singular.Data);
                    stream.Seek(0, SeekOrigin.Begin);
                    return stream;
                }
            }
            // Field order must match DeserializeV8: version, level, lighting version, bump
            // placeholder, then tiles, lighting and emissive.
            stream.WriteVlq(CurrentVersion);
            stream.WriteVlq((int)GenerationLevel);
            stream.WriteVlq(LightingVersion);
            stream.WriteVlq(0); // Unused bump.
            if (singular) {
                // 1 flags a single value and 512 flags a compressed block. The readers treat any
                // value other than 1 as a block.
                stream.WriteVlq(1);
                stream.WriteVlqu(this._singular.Data);
            } else {
                stream.WriteVlq(512);
                // Tiles are copied raw into a scratch stream, LZ4-encoded into a pooled buffer
                // sized by MaximumOutputLength, and written with WriteBytes. DeserializeV8 reads
                // this back as a length through ReadCompressedLength, followed by the block. All
                // three pooled objects are returned before the next layer.
                var unpacked = Allocator.MemoryStreamAllocator.Allocate(sizeof(ChunkTile) * 512);
                // The raw copy assumes exactly 512 entries, so any other length is refused before
                // pinning.
                if (this._tiles.Length != 512) {
                    throw new Exception("_tiles is wrong length");
                }
                fixed (void* ptr = &this._tiles[0]) {
                    unpacked.WriteBinary(ptr, sizeof(ChunkTile) * 512);
                }
                unpacked.Seek(0, SeekOrigin.Begin);
                var count = LZ4Net.LZ4Codec.MaximumOutputLength((int)unpacked.Length);
                var output = Allocator.ByteAllocator.AllocateDirty(count);
                var context = Allocator.LZ4EncodeContextAllocator.Allocate();
                var encoded = LZ4Codec.Encode32(context, unpacked.GetBuffer(), 0, (int)unpacked.Length, output, 0, output.Length);
                Allocator.LZ4EncodeContextAllocator.Release(ref context);
                stream.WriteBytes(output, 0, encoded);
                Allocator.ByteAllocator.Release(ref output);
                Allocator.MemoryStreamAllocator.Release(ref unpacked);
            }
            if (singularlighting) {
                stream.WriteVlq(1);
                // Raw TileLight bytes, the counterpart of ReadBinary in DeserializeV8.
                fixed (void* ptr = &this._singularLighting) {
                    stream.WriteBinary(ptr, sizeof(TileLight));
                }
            } else {
                stream.WriteVlq(512);
                var unpacked = Allocator.MemoryStreamAllocator.Allocate(sizeof(TileLight) * 512);
                if (this._lighting.Length != 512) {
                    throw new Exception("_lighting is wrong length");
                }
                fixed (void* ptr = &this._lighting[0]) {
                    unpacked.WriteBinary(ptr, sizeof(TileLight) * 512);
                }
                unpacked.Seek(0, SeekOrigin.Begin);
                var count = LZ4Net.LZ4Codec.MaximumOutputLength((int)unpacked.Length);
                var output = Allocator.ByteAllocator.AllocateDirty(count);
                var context = Allocator.LZ4EncodeContextAllocator.Allocate();
                var encoded = LZ4Codec.Encode32(context, unpacked.GetBuffer(), 0, (int)unpacked.Length, output, 0, output.Length);
                Allocator.LZ4EncodeContextAllocator.Release(ref context);
                stream.WriteBytes(output, 0, encoded);
                Allocator.ByteAllocator.Release(ref output);
                Allocator.MemoryStreamAllocator.Release(ref unpacked);
            }
            if (singularemissive) {
                stream.WriteVlq(1);
                fixed (void* ptr = &this._singularEmissive) {
                    stream.WriteBinary(ptr, sizeof(TileLight));
                }
            } else {
                stream.WriteVlq(512);
                var unpacked = Allocator.MemoryStreamAllocator.Allocate(sizeof(TileLight) * 512);
                if (this._emissive.Length != 512) {
                    throw new Exception("_emissive is wrong length");
                }
                fixed (void* ptr = &this._emissive[0]) {
                    unpacked.WriteBinary(ptr, sizeof(TileLight) * 512);
                }
                // Seeking to Begin returns 0, so encoding starts at the beginning of the scratch
                // buffer, as in the two layers above.
                var off = unpacked.Seek(0, SeekOrigin.Begin);
                var count = LZ4Net.LZ4Codec.MaximumOutputLength((int)unpacked.Length);
                var output = Allocator.ByteAllocator.AllocateDirty(count);
                var context = Allocator.LZ4EncodeContextAllocator.Allocate();
                var encoded = LZ4Codec.Encode32(context, unpacked.GetBuffer(), (int)off, (int)unpacked.Length, output, 0, output.Length);
                Allocator.LZ4EncodeContextAllocator.Release(ref context);
                stream.WriteBytes(output, 0, encoded);
                Allocator.ByteAllocator.Release(ref output);
                Allocator.MemoryStreamAllocator.Release(ref unpacked);
            }
            // Rewound so the caller reads from the start.
            stream.Seek(0, SeekOrigin.Begin);
            return stream;
        }

        /// <summary>
        /// Read methods acessing the internal representation
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [TargetedPatchingOptOut("")]
        public ChunkTile ReadTile(Vector3I pos) {
            // No range check is made: each local offset must lie in 0..7, otherwise the OR-ed
            // index lands on another tile or outside the array.
            return this._tiles == null ? this._singular : this._tiles[((pos.Y - Key.Y) << 6) | ((pos.Z - Key.Z) << 3) | (pos.X - Key.X)];
        }

        /// <summary>
        /// Acess the lighting and emissive components of a chunk refering to a certain position
        /// </summary>
        public bool TryReadLighting(Vector3I position, out TileLight tileLight, out TileLight tileEmissive) {
            // A position outside this chunk gives -1, which is reported as false with default
            // values.
            var index = Key.ChunkTileIndex(position);
            if (index == -1) {
                tileLight = default(TileLight);
                tileEmissive = default(TileLight);
                return false;
            }
            if (this._lighting == null) {
                tileLight = this._singularLighting;
            } else {
                tileLight = this._lighting[index];
            }
            if (this._emissive == null) {
                tileEmissive = this._singularEmissive;
            } else {
                tileEmissive = this._emissive[index];
            }
            return true;
        }

        /// <summary>
        /// Create a new revision of the chunk.
        /// </summary>
        public Chunk MakeNewRevision(CT ct = CT.Unknown) {
            // The new revision gets its own clone of every array, so writes to it leave this chunk
            // untouched. It starts unlocked even if this chunk is locked. Its reference count
            // comes from AllocateChunk, not from this chunk.
            var chunk = Allocator.AllocateChunk(this.Key, ct);
            chunk.Tag = this.Tag;
            chunk.Bump = this.Bump;
            chunk._singular = this._singular;
            chunk._singularLighting = this._singularLighting;
            chunk._singularEmissive = this._singularEmissive;
            chunk.GenerationLevel = this.GenerationLevel;
            chunk._locked = false;
            if (this._tiles != null) {
                chunk._tiles = Allocator.ChunkTileAllocator.Clone(this._tiles);
            }
            if (this._lighting != null) {
                chunk._lighting = Allocator.TileLightAllocator.Clone(this._lighting);
            }
            if (this._emissive != null) {
                chunk._emissive = Allocator.TileLightAllocator.Clone(this._emissive);
            }
            return chunk;
        }

        /// <summary>
        /// Read methods accessing singletons or internal array.
        /// </summary>
        public ChunkTile Read(Vector3I pos) {
            // Key.ChunkTileIndex turns the world position into the array index.
            if (this._tiles == null) return this._singular;
            return this._tiles[Key.ChunkTileIndex(pos)];
        }
        public ChunkTile Read(int x, int y, int z) {
            if (this._tiles == null) return this._singular;
            return this._tiles[Key.ChunkTileIndex(x, y, z)];
        }
        /// <summary>
        /// index uses the y&lt;&lt;6 | z&lt;&lt;3 | x layout and is ignored while tiles are
        /// collapsed.
        /// </summary>
        public ChunkTile ReadIndex(int index) {
            return this._tiles == null ? this._singular : this._tiles[index];
        }

        /// <summary>
        /// Write method. Will Cry if written while Locked!
        /// </summary>
        public void Write(Vector3I position, ChunkTile tile, TileLight lighting, TileLight emissive) {
            if (this._locked) {
                throw new Exception("Chunk locked");
            }
            // A layer is expanded into an array filled with its singular value only if the new
            // value differs from it, so a layer left collapsed already holds the value being
            // written. Example: writing a new tile with unchanged lighting into a uniform chunk
            // expands only _tiles.
            if (this._tiles == null) {
                if (tile != this._singular) {
                    this._tiles = Allocator.ChunkTileAllocator.AllocateDirty();
                    for (var i = 0; i < 512; i++) this._tiles[i] = this._singular;
                }
            }
            if (this._lighting == null) {
                if (lighting != this._singularLighting) {
                    this._lighting = Allocator.TileLightAllocator.AllocateDirty();
                    for (var i = 0; i < 512; i++) this._lighting[i] = this._singularLighting;
                }
            }
            if (this._emissive == null) {
                if (emissive != this._singularEmissive) {
                    this._emissive = Allocator.TileLightAllocator.AllocateDirty();
                    for (var i = 0; i < 512; i++) this._emissive[i] = this._singularEmissive;
                }
            }
            // After expansion, a write that changes nothing returns early, so Tag only moves on a
            // real change.
            var index = Key.ChunkTileIndex(position);
            if ((this._tiles == null || this._tiles[index] == tile)
                && (this._lighting == null || this._lighting[index] == lighting)
                && (this._emissive == null || this._emissive[index] == emissive)) {
                return;
            }
            if (this._tiles != null) this._tiles[index] = tile;
            if (this._lighting != null) this._lighting[index] = lighting;
            if (this._emissive != null) this._emissive[index] = emissive;
            this.Tag = Environment.TickCount;
        }

        /// <summary>
        /// Facaded write method. Writes only the tile - thus inconsistent to lighting, etc.
        /// </summary>
        public void FacadeWriteTile(Vector3I position, ChunkTile tile) {
            if (this._locked) {
                throw new Exception("Chunk locked");
            }
            // Only Data is compared. Tag and the lighting layers are never touched, so lighting
            // can disagree with the new tile.
            if (this._tiles == null) {
                if (this._singular.Data == tile.Data) {
                    return;
                }
                this._tiles = Allocator.ChunkTileAllocator.AllocateDirty();
                for (var i = 0; i < 512; i++)
                    this._tiles[i] = this._singular;
            }
            // Same unchecked index as ReadTile; each local offset must lie in 0..7.
            this._tiles[((position.Y - Key.Y) << 6) | ((position.Z - Key.Z) << 3) | (position.X - Key.X)] = tile;
        }

        /// <summary>
        /// Read-block method. Silently stops at the edge of a chunk.
        /// - It's sustained to work at precondition:
        /// - overlap_start.x = key.min(X,Y,Z).[x,y,z]
        /// - overlap_end.x = key.max(X,Y,Z).[x,y,z]
        /// - Thus, this method always works with only one chunk.
        /// </summary>
        public unsafe void ReadTileIds(Vector3I position, Vector3I size, uint[] tileIds) {
            // Offsets of the requested box relative to the chunk origin. They are negative when
            // the box starts before the chunk.
            var ox = position.X - Key.X;
            var oy = position.Y - Key.Y;
            var oz = position.Z - Key.Z;
            // The box is clipped to the chunk on each axis: s is the first buffer index inside the
            // chunk and e is one past the last. Example on Y: oy=-2, size.Y=4 gives sy=2, ey=4, so
            // buffer rows 2 and 3 receive chunk rows 0 and 1. With oy=6 and size.Y=4, sy=0 and
            // ey=2, so rows 0 and 1 receive chunk rows 6 and 7.
            var sy = (-oy < 0) ? 0 : -oy;
            var ey = size.Y - (size.Y + oy - 8 < 0 ? 0 : size.Y + oy - 8);
            var sz = (-oz < 0) ? 0 : -oz;
            var ez = size.Z - (size.Z + oz - 8 < 0 ? 0 : size.Z + oz - 8);
            var sx = (-ox < 0) ? 0 : -ox;
            var ex = size.X - (size.X + ox - 8 < 0 ? 0 : size.X + ox - 8);
            // Tiles copied per row. The buffer layout is x + z*size.X + y*size.X*size.Z.
            var dx = ex - sx;

            if (this._tiles == null) {
                var data = this._singular.Data;
                fixed (uint* rp = tileIds) {
                    for (var y = sy; y < ey; y++) {
                        // Adding sx makes dp[0] the first buffer x that lies inside the chunk.
                        var dy = sx + y * size.X * size.Z;
                        for (var z = sz; z < ez; z++) {
                            var dz = dy + z * size.X;
                            var dp = rp + dz;
                            for (var x = 0; x < dx; x++) {
                                dp[x] = data;
                            }
                        }
                    }
                }
            } else {
                fixed (ChunkTile* tiles = this._tiles) {
                    fixed (uint* rp = tileIds) {
                        for (var y = sy; y < ey; y++) {
                            // Chunk-local start of the row, at x = sx + ox and y = y + oy. The z
                            // bits are OR-ed in below, which equals adding them only because the
                            // local x stays below 8 and y sits above bit 5.
                            var tiy = sx + ox + ((y + oy) << 6);
                            var iy = sx + y * size.X * size.Z;
                            for (var z = sz; z < ez; z++) {
                                var tx = tiy | (z + oz) << 3;
                                var sr = tiles + tx;
                                var iz = iy + z * size.X;
                                var dp = rp + iz;
                                for (var x = 0; x < dx; x++) {
                                    dp[x] = sr[x].Data;
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Same clipping and buffer layout as ReadTileIds. Each slot is filled with a Tile pairing
        /// the ChunkTile with its TileMapping entry's V, looked up by the low 16 bits of Data, or
        /// by TileId in the collapsed case.
        /// </summary>
        public void ReadRegion(Vector3I position, Vector3I size, Tile[] result) {
            var ox = position.X - Key.X;
            var oy = position.Y - Key.Y;
            var oz = position.Z - Key.Z;
            var TileMapping = GameContext.TileMapping;
            var sy = (-oy < 0) ? 0 : -oy;
            var ey = size.Y - (size.Y + oy - 8 < 0 ? 0 : size.Y + oy - 8);
            var sz = (-oz < 0) ? 0 : -oz;
            var ez = size.Z - (size.Z + oz - 8 < 0 ? 0 : size.Z + oz - 8);
            var sx = (-ox < 0) ? 0 : -ox;
            var ex = size.X - (size.X + ox - 8 < 0 ? 0 : size.X + ox - 8);
            if (this._tiles == null) {
                // In the collapsed case the mapping lookup happens once and the same Tile fills
                // every clipped slot.
                var tile = new Tile(this._singular, TileMapping[this._singular.TileId].V);
                for (var y = sy; y < ey; y++) {
                    for (var z = sz; z < ez; z++) {
                        var cz = z * size.X + y * size.X * size.Z;
                        var a = sx + cz;
                        var b = ex + cz;
                        for (var x = a; x < b; x++) {
                            result[x] = tile;
                        }
                    }
                }
            } else {
                for (var y = sy; y < ey; y++) {
                    var icy = y + oy;
                    for (var z = sz; z < ez; z++) {
                        var cz = z * size.X + y * size.X * size.Z;
                        var lcz = icy << 6 | z + oz << 3;
                        var a = sx + cz;
                        var b = ex + cz;
                        // Turns a buffer index into a chunk index: x - cz is the buffer-local x,
                        // adding ox gives the chunk-local x, and lcz adds the y and z bits.
                        // Example: ox=-3 gives sx=3, so buffer x 3 maps to chunk x 0.
                        var lcyz = ox + lcz - cz;
                        for (var x = a; x < b; x++) {
                            result[x] = new Tile(this._tiles[x + lcyz], TileMapping[this._tiles[x + lcyz].Data & 65535].V);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Copies the clipped box of both lighting layers into RootedColor buffers, using the
        /// ReadTileIds layout. Both buffers must hold size.X*size.Y*size.Z entries, which is
        /// checked before any pointer write.
        /// </summary>
        public unsafe void ReadLighting(Vector3I position, Vector3I size, RootedColor[] lighting, RootedColor[] emissives) {
            var ox = position.X - Key.X;
            var oy = position.Y - Key.Y;
            var oz = position.Z - Key.Z;
            var sy = (-oy < 0) ? 0 : -oy;
            var ey = size.Y - (size.Y + oy - 8 < 0 ? 0 : size.Y + oy - 8);
            var sz = (-oz < 0) ? 0 : -oz;
            var ez = size.Z - (size.Z + oz - 8 < 0 ? 0 : size.Z + oz - 8);
            var sx = (-ox < 0) ? 0 : -ox;
            var ex = size.X - (size.X + ox - 8 < 0 ? 0 : size.X + ox - 8);
            var sa = size.X * size.Y * size.Z;
            if (lighting.Length < sa) {
                throw new ArgumentOutOfRangeException("lighting array is too short");
            }
            if (emissives.Length < sa) {
                throw new ArgumentOutOfRangeException("emissives array is too short");
            }
            if (this._lighting == null) {
                // A collapsed layer writes its single colour into every clipped slot.
                var lt = this._singularLighting.Lighting;
                fixed (RootedColor* rp = lighting) {
                    for (var y = sy; y < ey; y++) {
                        var cz = size.X * size.Z;
                        for (var z = sz; z < ez; z++) {
                            var scz = z * size.X + y * cz;
                            var a = sx + scz;
                            var b = ex + scz;
                            for (var x = a; x < b; x++) rp[x] = lt;
                        }
                    }
                }
            } else {
                fixed (TileLight* lp = this._lighting) {
                    fixed (RootedColor* rp = lighting) {
                        for (var y = sy; y < ey; y++) {
                            var icy = y + oy;
                            for (var z = sz; z < ez; z++) {
                                var cz = z * size.X + y * size.X * size.Z;
                                var lcz = icy << 6 | z + oz << 3;
                                var a = sx + cz;
                                var b = ex + cz;
                                // sr turns buffer index x into the lighting index, as lcyz does in
                                // ReadRegion.
                                var sr = ox + lcz - cz;
                                for (var x = a; x < b; x++) {
                                    var sp = (*(lp + x + sr));
                                    *(rp + x) = sp.Lighting;
                                }
                            }
                        }
                    }
                }
            }
            // Emissive uses the same two paths as lighting.
            if (this._emissive == null) {
                var em = this._singularEmissive.Lighting;
                fixed (RootedColor* rp = emissives) {
                    for (var y = sy; y < ey; y++) {
                        var cz = size.X * size.Z;
                        for (var z = sz; z < ez; z++) {
                            var scz = z * size.X + y * cz;
                            var a = sx + scz;
                            var b = ex + scz;
                            for (var x = a; x < b; x++) {
                                rp[x] = em;
                            }
                        }
                    }
                }
            } else {
                fixed (TileLight* ep = this._emissive) {
                    fixed (RootedColor* rp = emissives) {
                        for (var y = sy; y < ey; y++) {
                            var icy = y + oy;
                            for (var z = sz; z < ez; z++) {
                                var cz = z * size.X + y * size.X * size.Z;
                                var lcz = icy << 6 | z + oz << 3;
                                var a = sx + cz;
                                var b = ex + cz;
                                var sr = ox + lcz - cz;
                                for (var x = a; x < b; x++) {
                                    var sp = (*(ep + x + sr));
                                    *(rp + x) = sp.Lighting;
                                }
                            }
                        }
                    }
                }
            }

        }

        /// <summary>
        /// Takes ownership of both arrays. Each is either stored in the chunk, with the caller's
        /// variable set to null, or passed to TileLightAllocator.Release, so the caller must not
        /// use it afterwards. A null array stands for all TileLight.Zero. Returns true and stamps
        /// Tag if anything changed.
        /// </summary>
        public bool SetLighting(ref TileLight[] lighting, ref TileLight[] emissive, Timestep step) {
            if (this._locked) {
                throw new Exception("Chunk locked");
            }
            TileLight lnew;
            bool markPacked;
            // The uniformity test compares PackedValue over lighting.Length entries, while the
            // emissive test below compares whole TileLight values.
            if (lighting != null) {
                markPacked = true;
                lnew = lighting[0];
                var st = lnew.Lighting.PackedValue;
                for (var i = 0; i < lighting.Length; i++) {
                    if (lighting[i].Lighting.PackedValue != st) {
                        markPacked = false;
                        break;
                    }
                }
            } else {
                markPacked = true;
                lnew = TileLight.Zero;
            }
            var changed = false;
            // A uniform input replaces any existing array with the single value, and counts as a
            // change only if that value differs. Example: 512 zeros against a collapsed zero layer
            // releases the input and reports no change.
            if (markPacked) {
                if (this._lighting != null)
                    Allocator.TileLightAllocator.Release(ref this._lighting);
                if (this._singularLighting != lnew) {
                    this._singularLighting = lnew;
                    changed = true;
                }
                if (lighting != null)
                    Allocator.TileLightAllocator.Release(ref lighting);
            } else {
                // A non-uniform input always counts as a change, even if it equals the current
                // array.
                if (this._lighting != null)
                    Allocator.TileLightAllocator.Release(ref this._lighting);
                this._lighting = lighting;
                lighting = null;
                changed = true;
            }
            TileLight enew;
            if (emissive != null) {
                markPacked = true;
                enew = emissive[0];
                for (var i = 0; i < emissive.Length; i++) {
                    if (emissive[i] != enew) {
                        markPacked = false;
                        break;
                    }
                }
            } else {
                markPacked = true;
                enew = TileLight.Zero;
            }
            if (markPacked) {
                if (this._emissive != null)
                    Allocator.TileLightAllocator.Release(ref this._emissive);
                if (this._singularEmissive != enew) {
                    this._singularEmissive = enew;
                    changed = true;
                }
                if (emissive != null)
                    Allocator.TileLightAllocator.Release(ref emissive);
            } else {
                if (this._emissive != null)
                    Allocator.TileLightAllocator.Release(ref this._emissive);
                this._emissive = emissive;
                emissive = null;
                changed = true;
            }
            if (changed) this.Tag = Environment.TickCount;
            return changed;
        }

        /// <summary>
        /// Expands all 512 tiles into Tile values in the chunk's own index order. The target must
        /// be exactly 512 long.
        /// </summary>
        public void CopyTiles(Tile[] solid) {
            if (solid.Length != 512) {
                throw new ArgumentOutOfRangeException("solid");
            }
            var TileMapping = GameContext.TileMapping;
            if (this._tiles == null) {
                Tile v;
                v.ChunkTile = this._singular;
                v.Configuration = TileMapping[this._singular.Data & 65535].V;
                for (var i = 0; i < 512; i++) solid[i] = v;
            } else {
                for (var i = 0; i < 512; i++) {
                    Tile tile;
                    tile.ChunkTile = this._tiles[i];
                    tile.Configuration = TileMapping[this._tiles[i].Data & 65535].V;
                    solid[i] = tile;
                }
            }
        }

        /// <summary>
        /// Writes the whole chunk into a larger Tile buffer, with each 8-tile x row contiguous from
        /// offset + y*ystride + z*zstride. The buffer must reach index offset + 7*ystride +
        /// 7*zstride + 7, and nothing is checked here.
        /// </summary>
        public unsafe void ReadTiles(Tile[] tiles, int offset, int zstride, int ystride) {
            var mapping = GameContext.TileMapping;
            if (this._tiles == null) {
                // The collapsed case builds the Tile once and writes eight copies per row.
                var singleTile = new Tile(this._singular, mapping[this._singular.Data & 0xFFFF].V);
                for (var y = 0; y < 8; y++) {
                    for (var z = 0; z < 8; z++) {
                        var idx = offset + y * ystride + z * zstride;
                        tiles[idx] = singleTile;
                        tiles[idx + 1] = singleTile;
                        tiles[idx + 2] = singleTile;
                        tiles[idx + 3] = singleTile;
                        tiles[idx + 4] = singleTile;
                        tiles[idx + 5] = singleTile;
                        tiles[idx + 6] = singleTile;
                        tiles[idx + 7] = singleTile;
                    }
                }
            } else {
                fixed (ChunkTile* sptr = &this._tiles[0]) {
                    for (var y = 0; y < 8; y++) {
                        for (var z = 0; z < 8; z++) {
                            // Start of row (y, z) in the chunk: (y<<3 | z)<<3 equals y*64 + z*8.
                            // Example: y=1, z=2 gives (8|2)<<3 = 80.
                            var soffset = &sptr[(y << 3 | z) << 3];
                            var dstidx = offset + y * ystride + z * zstride;
                            tiles[dstidx] = new Tile() {
                                ChunkTile = (*soffset),
                                Configuration = mapping[(*soffset).Data & 0xFFFF].V
                            };
                            tiles[dstidx+1] = new Tile() {
                                ChunkTile = soffset[1],
                                Configuration = mapping[soffset[1].Data & 0xFFFF].V
                            };
                            tiles[dstidx+2] = new Tile() {
                                ChunkTile = soffset[2],
                                Configuration = mapping[soffset[2].Data & 0xFFFF].V
                            };
                            tiles[dstidx+3] = new Tile() {
                                ChunkTile = soffset[3],
                                Configuration = mapping[soffset[3].Data & 0xFFFF].V
                            };
                            tiles[dstidx+4] = new Tile() {
                                ChunkTile = soffset[4],
                                Configuration = mapping[soffset[4].Data & 0xFFFF].V
                            };
                            tiles[dstidx+5] = new Tile() {
                                ChunkTile = soffset[5],
                                Configuration = mapping[soffset[5].Data & 0xFFFF].V
                            };
                            tiles[dstidx+6] = new Tile() {
                                ChunkTile = soffset[6],
                                Configuration = mapping[soffset[6].Data & 0xFFFF].V
                            };
                            tiles[dstidx+7] = new Tile() {
                                ChunkTile = soffset[7],
                                Configuration = mapping[soffset[7].Data & 0xFFFF].V
                            };
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Writes whether each of the 8×8×8 tiles is solid into a larger buffer, laid out as in
        /// ReadTiles: x is contiguous from offset, z and y advance by the given strides.
        /// </summary>
        public unsafe void ReadSolid(bool* buffer, int offset, int zstride, int ystride) {
            var mapping = GameContext.TileMapping;
            for (var y = 0; y < 8; y++) {
                for (var z = 0; z < 8; z++) {
                    var dst = buffer + offset + y * ystride + z * zstride;
                    for (var x = 0; x < 8; x++) {
                        // Same index as ReadTiles; while collapsed, every position reads
                        // _singular.
                        var tile = this._tiles == null ? this._singular : this._tiles[(y << 3 | z) << 3 | x];
                        dst[x] = mapping[tile.Data & 0xFFFF].V.Solid;
                    }
                }
            }
        }

        /// <summary>
        /// Fills 512 TileSun entries from the A channel of the lighting layer. The target must have
        /// at least 512 entries.
        /// </summary>
        public void CopyRayLights(TileSun[] rayLights) {
            if (this._lighting == null) {
                TileSun sun;
                sun.Lighting = this._singularLighting.Lighting.A;
                for (var i = 0; i < 512; i++) rayLights[i] = sun;
            } else {
                for (var i = 0; i < 512; i++) {
                    TileSun sun;
                    // Array entries take the top byte of PackedValue.
                    sun.Lighting = (byte)(this._lighting[i].Lighting.PackedValue >> 24);
                    rayLights[i] = sun;
                }
            }
        }

        /// <summary>
        /// Write and the lighting setters leave Bump alone. Only this method and loading set it,
        /// and MakeNewRevision copies it.
        /// </summary>
        public void BumpIt() {
            this.Bump = Environment.TickCount;
        }

        /// <summary>
        /// Checks whether the A channel equals the given values, with null standing for all zero.
        /// Nothing is allocated or written.
        /// </summary>
        public bool MatchRayLights(TileSun[] rayLights) {
            if (this._lighting == null) {
                if (rayLights == null) {
                    return this._singularLighting.Lighting.A == 0;
                } else {
                    var lt = this._singularLighting;
                    for (var i = 0; i < 512; i++) {
                        if (rayLights[i].Lighting != lt.Lighting.A) {
                            return false;
                        }
                    }
                }
            } else {
                if (rayLights == null) {
                    for (var i = 0; i < 512; i++) {
                        if (this._lighting[i].Lighting.A != 0) {
                            return false;
                        }
                    }
                } else {
                    for (var i = 0; i < 512; i++) {
                        if (rayLights[i].Lighting != this._lighting[i].Lighting.A) {
                            return false;
                        }
                    }
                }
            }
            return true;

        }
        /// <summary>
        /// Overwrites only the A channel of the lighting layer, and Tag is not changed. Null clears
        /// the channel in place. Otherwise a collapsed layer is first expanded, even if all 512
        /// values match, so the layer ends up as an array.
        /// </summary>
        public void WriteRayLights(TileSun[] rayLights) {
            if (this._locked) {
                throw new Exception("Chunk locked");
            }
            if (rayLights == null) {
                if (this._lighting == null) {
                    this._singularLighting.Lighting.A = 0;
                } else {
                    for (var i = 0; i < 512; i++) {
                        this._lighting[i].Lighting.A = 0;
                    }
                }
            } else {
                if (this._lighting == null) {
                    this._lighting = Allocator.TileLightAllocator.AllocateDirty();
                    for (var i = 0; i < this._lighting.Length; i++) this._lighting[i] = this._singularLighting;
                }
                for (var i = 0; i < 512; i++) {
                    this._lighting[i].Lighting.A = rayLights[i].Lighting;
                }
            }
        }

        /// <summary>
        /// Compares the given layers with the chunk's, treating a collapsed layer as 512 copies of
        /// its singular value. A null argument counts as all TileLight.Zero against an array.
        /// Against a collapsed layer, a null argument passes with no comparison.
        /// </summary>
        public bool MatchLighting(TileLight[] lighting, TileLight[] emissive) {
            if (this._lighting == null) {
                if (lighting != null) {
                    for (var i = 0; i < 512; i++) if (lighting[i] != this._singularLighting) return false;
                }
            } else if (lighting == null) {
                for (var i = 0; i < 512; i++) {
                    if (this._lighting[i] != TileLight.Zero) return false;
                }
            } else {
                for (var i = 0; i < 512; i++) {
                    if (lighting[i] != this._lighting[i]) return false;
                }
            }
            if (this._emissive == null) {
                if (emissive != null) {
                    for (var i = 0; i < 512; i++) if (emissive[i] != this._singularEmissive) return false;
                }
            } else if (emissive == null) {
                for (var i = 0; i < 512; i++) {
                    if (this._emissive[i] != TileLight.Zero) return false;
                }
            } else {
                for (var i = 0; i < 512; i++) {
                    if (emissive[i] != this._emissive[i]) return false;
                }
            }
            return true;
        }

        public bool IsLocked() {
            return this._locked;
        }

        /// <summary>
        /// True only while tiles are collapsed. A full array whose entries happen to be equal still
        /// returns false; ScanSingular checks that case.
        /// </summary>
        public bool SingleMaterial() {
            return this._tiles == null;
        }

        /// <summary>
        /// Makes this chunk's lighting and emissive equal to the other chunk's, in the same
        /// representation. A collapsed source releases this chunk's array; an array source is
        /// copied into an existing array or cloned. Tag is always stamped, even when nothing
        /// differed.
        /// </summary>
        public void SetLighting(Chunk chunk) {
            if (this._locked) {
                throw new Exception("Chunk locked");
            }
            if (chunk._lighting == null) {
                if (this._lighting != null) {
                    Allocator.TileLightAllocator.Release(ref this._lighting);
                }
                this._singularLighting = chunk._singularLighting;
            } else {
                if (this._lighting == null) {
                    this._lighting = Allocator.TileLightAllocator.Clone(chunk._lighting);
                } else {
                    for (var i = 0; i < 512; i++) this._lighting[i] = chunk._lighting[i];
                }
            }
            if (chunk._emissive == null) {
                if (this._emissive != null) {
                    Allocator.TileLightAllocator.Release(ref this._emissive);
                }
                this._singularEmissive = chunk._singularEmissive;
            } else {
                if (this._emissive == null) {
                    this._emissive = Allocator.TileLightAllocator.Clone(chunk._emissive);
                } else {
                    for (var i = 0; i < 512; i++) this._emissive[i] = chunk._emissive[i];
                }
            }
            this.Tag = Environment.TickCount;
        }

        /// <summary>
        /// Compares tiles only, across both representations; lighting layers are ignored.
        /// </summary>
        public bool MatchTiles(Chunk chunk) {
            if (this._tiles == null && chunk._tiles == null) {
                if (this._singular != chunk._singular) return false;
            } else if (this._tiles == null) {
                for (var i = 0; i < 512; i++) if (chunk._tiles[i] != this._singular) return false;
            } else if (chunk._tiles == null) {
                for (var i = 0; i < 512; i++) if (this._tiles[i] != chunk._singular) return false;
            } else {
                for (var i = 0; i < 512; i++) if (this._tiles[i] != chunk._tiles[i]) return false;
            }
            return true;
        }

        /// <summary>
        /// Raises each lighting and emissive entry to the per-entry Max with the other chunk's
        /// value. When only the source holds an array, this chunk takes a clone of it. Tag is
        /// always stamped.
        /// </summary>
        public void MaxLighting(Chunk chunk) {
            if (this._locked) {
                throw new Exception("Chunk locked");
            }
            // For a collapsed source, each own entry, or the own singular value, is maxed with the
            // source's single value.
            if (chunk._lighting == null) {
                if (this._lighting != null) {
                    for (var i = 0; i < 512; i++) this._lighting[i] = this._lighting[i].Max(chunk._singularLighting);
                } else this._singularLighting = this._singularLighting.Max(chunk._singularLighting);
            } else {
                if (this._lighting == null) {
                    this._lighting = Allocator.TileLightAllocator.Clone(chunk._lighting);
                } else {
                    for (var i = 0; i < 512; i++) this._lighting[i] = this._lighting[i].Max(chunk._lighting[i]);
                }
            }
            if (chunk._emissive == null) {
                if (this._emissive != null) {
                    for (var i = 0; i < 512; i++) this._emissive[i] = this._emissive[i].Max(chunk._singularEmissive);
                } else this._singularEmissive = this._singularEmissive.Max(chunk._singularEmissive);
            } else {
                if (this._emissive == null) {
                    this._emissive = Allocator.TileLightAllocator.Clone(chunk._emissive);
                } else {
                    for (var i = 0; i < 512; i++) this._emissive[i] = this._emissive[i].Max(chunk._emissive[i]);
                }
            }
            this.Tag = Environment.TickCount;
        }

        /// <summary>
        /// Drops one reference. Above zero only the caller's variable is cleared. At exactly zero
        /// the chunk returns its arrays and itself to the allocators. Below zero ThrowHelper throws
        /// and the caller's variable stays set.
        /// </summary>
        public static void Release(ref Chunk chunk, CT ct = CT.Unknown) {
            /* Lock Free Release : Order does not matter */
            var nrefcount = Interlocked.Decrement(ref chunk._refcount);
            if (nrefcount > 0) {
                chunk = null;
            } else if (nrefcount == 0) {
                chunk.ReleaseResources();
                chunk = null;
            } else {
                ThrowHelper.ReleaseRefcountError(chunk._refcount);
            }
        }

        /// <summary>
        /// Returns all three arrays to their pools and resets Key, the lock and GenerationLevel
        /// before handing the chunk to ChunkAllocator. The singular values, Tag and Bump keep their
        /// old contents.
        /// </summary>
        private void ReleaseResources() {
            if (this._lighting != null) {
                Allocator.TileLightAllocator.Release(ref this._lighting);
            }
            if (this._emissive != null) {
                Allocator.TileLightAllocator.Release(ref this._emissive);
            }
            if (this._tiles != null) {
                Allocator.ChunkTileAllocator.Release(ref this._tiles);
            }
            this.Key = ChunkKey.Invalid;
            this._locked = false;
            this.GenerationLevel = ChunkGenerationLevel.None;
            // Release takes its argument by ref, and this cannot be passed by ref inside a class,
            // so a local copy is passed.
            var copy = this;
            Allocator.ChunkAllocator.Release(ref copy);
        }
        /// <summary>
        /// Each helper throws a plain Exception whose message carries the reference count, plus the
        /// key for the initial acquire.
        /// </summary>
        private static class ThrowHelper {
            public static void AcquireRefcountError(int refcount) {
                throw new Exception("_refcount should be greater than 1 but is :" + refcount);
            }

            public static void AcquireAndReleaseRefcountError(int refcount) {
                throw new Exception("_refcount should be greater than 1 but is :" + refcount);
            }

            public static void InitialAcquireRefcountError(int refcount, ChunkKey key) {
                throw new Exception("initial acquire _refcount should be 1 but is :" + refcount + " previous key: " + key);
            }

            public static void ReleaseRefcountError(int refcount) {
                throw new Exception("_refcount should not be negative but is :" + refcount);
            }
        }

        /// <summary>
        /// Initial acquisistion of a chunk.
        /// </summary>
        public void InitialAcquire(CT ct) {
            // The first holder must move the count from 0 to 1; any other result throws.
            var rc = Interlocked.Increment(ref this._refcount);
            if (rc != 1) {
                ThrowHelper.InitialAcquireRefcountError(this._refcount, this.Key);
            }
        }

        public void AcquireAndRelease(CT acquireCt, CT releaseCt) {
            // Only checks that the chunk is still held; the count itself does not change.
            if (this._refcount < 1) {
                ThrowHelper.AcquireAndReleaseRefcountError(this._refcount);
            }
        }

        public void Acquire(CT ct) {
            // Extra holders need an existing reference, so the incremented count must exceed 1. A
            // chunk at count 0 that was never initially acquired throws.
            var rc = Interlocked.Increment(ref this._refcount);
            if (!(rc > 1)) {
                ThrowHelper.AcquireRefcountError(this._refcount);
            }
        }

        /// <summary>
        /// normal users should not have to call this!
        /// </summary>
        [Conditional("CHUNK_SANITY")]
        public void CheckSanity() {
        }

        /// <summary>
        /// These two, like CheckSanity, have empty bodies and carry Conditional("CHUNK_SANITY"), so
        /// calls to them only take place in builds that define that symbol.
        /// </summary>
        [Conditional("CHUNK_SANITY")]
        public void TakeOwnershipLock() {
        }

        [Conditional("CHUNK_SANITY")]
        public void ReleaseOwnershipLock() {
        }

        /// <summary>
        /// Reports whether every tile has the same Data, without changing the representation. On
        /// true the out tile holds the shared tile; on false its Data is set to 0.
        /// </summary>
        public bool ScanSingular(out ChunkTile tile) {
            if (this._tiles == null) {
                tile = this._singular;
                return true;
            } else {
                tile = this._tiles[0];
                var data = tile.Data;
                // Starts at 1 because entry 0 is the reference value.
                for (var i = 1; i < 512; i++) {
                    if (this._tiles[i].Data != data) {
                        tile.Data = 0;
                        return false;
                    }
                }
                return true;
            }
        }

        /// <summary>
        /// Full equality of tiles, lighting and emissive across both representations, using the
        /// same four-case comparison as MatchTiles for each layer.
        /// </summary>
        public bool Match(Chunk chunk) {
            if (this._tiles == null && chunk._tiles == null) {
                if (this._singular != chunk._singular) return false;
            } else if (this._tiles == null) {
                for (var i = 0; i < 512; i++) if (chunk._tiles[i] != this._singular) return false;
            } else if (chunk._tiles == null) {
                for (var i = 0; i < 512; i++) if (this._tiles[i] != chunk._singular) return false;
            } else {
                for (var i = 0; i < 512; i++) if (this._tiles[i] != chunk._tiles[i]) return false;
            }
            if (this._lighting == null && chunk._lighting == null) {
                if (this._singularLighting != chunk._singularLighting) return false;
            } else if (this._lighting == null) {
                for (var i = 0; i < 512; i++) if (chunk._lighting[i] != this._singularLighting) return false;
            } else if (chunk._lighting == null) {
                for (var i = 0; i < 512; i++) if (this._lighting[i] != chunk._singularLighting) return false;
            } else {
                for (var i = 0; i < 512; i++) if (this._lighting[i] != chunk._lighting[i]) return false;
            }
            if (this._emissive == null && chunk._emissive == null) {
                if (this._singularEmissive != chunk._singularEmissive) return false;
            } else if (this._emissive == null) {
                for (var i = 0; i < 512; i++) if (chunk._emissive[i] != this._singularEmissive) return false;
            } else if (chunk._emissive == null) {
                for (var i = 0; i < 512; i++) if (this._emissive[i] != chunk._singularEmissive) return false;
            } else {
                for (var i = 0; i < 512; i++) if (this._emissive[i] != chunk._emissive[i]) return false;
            }
            return true;
        }

    }
}
