/*
 * Per-tile value types: ChunkTile is the raw 32-bit word stored in a chunk, and Tile pairs that
 * word with its TileConfiguration, whose mask and shift read and rewrite the variant bits.
 * Equality and hashing on both types look only at the 32-bit word.
 */
using System;
using System.Runtime;
using System.Runtime.CompilerServices;

namespace Dornenor.Tiles
{
    /// <summary>
    /// A 32-bit chunk word; its low 16 bits are the tile id, and other bits can hold a variant read
    /// through a configuration's mask in Tile.
    /// </summary>
    public struct ChunkTile : IEquatable<ChunkTile>
    {
        public uint Data;
        
        public ChunkTile(uint data)
        {
            Data = data;
        }

        /// <summary>
        /// E.g. Data 0x00300007 gives id 7.
        /// </summary>
        public ushort TileId
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining), TargetedPatchingOptOut("Performance critical to inline this across NGen image boundaries")]
            get { return (ushort)(Data & 0xffff); }
        }

        /// <summary>
        /// The hash is the raw word itself, consistent with equality comparing only Data.
        /// </summary>
        public override int GetHashCode()
        {
            return (int)Data;
        }

        public bool Equals(ChunkTile other)
        {
            return Data == other.Data;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining), TargetedPatchingOptOut("Performance critical to inline this across NGen image boundaries")]
        public static bool operator ==(ChunkTile left, ChunkTile right)
        {
            return left.Data == right.Data;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining), TargetedPatchingOptOut("Performance critical to inline this across NGen image boundaries")]
        public static bool operator !=(ChunkTile left, ChunkTile right)
        {
            return left.Data != right.Data;
        }

        public override bool Equals(object obj)
        {
            return ((ChunkTile)obj).Data == Data;
        }
    }

    /// <summary>
    /// A chunk word plus the configuration needed to read its variant and alt.
    /// </summary>
    public struct Tile : IEquatable<Tile>
    {
        /// <summary>
        /// Tile data stored on-chunk
        /// </summary>
        internal ChunkTile ChunkTile;
        
        /// <summary>
        /// Extra data provided by the configuration
        /// </summary>
        public TileConfiguration Configuration;

        [MethodImpl(MethodImplOptions.AggressiveInlining), TargetedPatchingOptOut("Performance critical to inline this across NGen image boundaries")]
        public Tile(ChunkTile chunkTile, TileConfiguration configuration)
        {
            ChunkTile = chunkTile;
            Configuration = configuration;
        }

        public ushort TileId
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining), TargetedPatchingOptOut("Performance critical to inline this across NGen image boundaries")]
            get { return ChunkTile.TileId; }
        }

        /// <summary>
        /// Configuration is ignored, so two tiles with the same word but different configurations
        /// compare equal.
        /// </summary>
        public bool Equals(Tile other)
        {
            return ChunkTile.Data == other.ChunkTile.Data;
        }

        public override int GetHashCode()
        {
            return (int)ChunkTile.Data;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining), TargetedPatchingOptOut("Performance critical to inline this across NGen image boundaries")]
        public static bool operator ==(Tile left, Tile right)
        {
            return left.ChunkTile.Data == right.ChunkTile.Data;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining), TargetedPatchingOptOut("Performance critical to inline this across NGen image boundaries")]
        public static bool operator !=(Tile left, Tile right)
        {
            return left.ChunkTile.Data != right.ChunkTile.Data;
        }

        public override bool Equals(object obj)
        {
            return ((Tile)obj).ChunkTile.Data == ChunkTile.Data;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining), TargetedPatchingOptOut("Performance critical to inline this across NGen image boundaries")]
        public uint Variant()
        {
            // E.g. mask 0x00F00000, shift 20 and Data 0x00300007 give variant 3.
            return (ChunkTile.Data & Configuration.VariantMask) >> Configuration.VariantMaskShift;
        }

        /// <summary>
        /// x ^ (x &amp; mask) clears the masked bits (C# evaluates ^ before |), then the shifted
        /// variant is ORed in; e.g. with mask 0x00F00000 and shift 20, Data 0x00300007 and variant
        /// 5 give 0x00500007.
        /// </summary>
        public Tile CloneWithNewVariant(uint variant)
        {
            // This clears all bits in our variant region, then puts back the new ones from
            // the variant we were given. We return the data in a newly Cloned tile.
            return new Tile(new ChunkTile(ChunkTile.Data ^ ((ChunkTile.Data & Configuration.VariantMask)) | (variant << Configuration.VariantMaskShift)), Configuration);
        }

        public uint Alt()
        {
            // Passes every bit from the variant shift upward, not only the masked ones, to the
            // configuration, which decides the alt.
            return Configuration.Alt(ChunkTile.Data >> Configuration.VariantMaskShift);
        }

        public Tile CloneWithNewAlt(uint alt)
        {
            // Reads the current variant, lets the configuration fold the new alt into it, and
            // writes it back through CloneWithNewVariant; the tile id and other bits outside the
            // mask are carried over.
            var variant = Configuration.UpdateVariantWithNewAlt((ChunkTile.Data & Configuration.VariantMask) >> Configuration.VariantMaskShift, alt);
            return CloneWithNewVariant(variant);
        }
    }
}
