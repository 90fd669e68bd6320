/*
 * Light value of one tile, wrapping a RootedColor, with equality, hashing and helpers that combine
 * two lights through ColorMath. Equals and GetHashCode go through RootedColor, while == and !=
 * compare PackedValue directly.
 */
using System;
using System.Runtime;
using System.Runtime.CompilerServices;
using System.Text;

using FnaColor = Microsoft.Xna.Framework.Color;
using Dornenor.Core;
using Dornenor.Draw;

namespace Dornenor.Tiles
{
    public struct TileLight : IEquatable<TileLight>
    {
        public RootedColor Lighting;

        public bool Equals(TileLight other)
        {
            return Lighting.Equals(other.Lighting);
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            // A boxed TileLight is unboxed and compared by value; any other type gives false.
            return obj is TileLight && Equals((TileLight) obj);
        }

        public override int GetHashCode()
        {
            return Lighting.GetHashCode();
        }

        /// <summary>
        /// Compares the packed colour values directly rather than going through Equals.
        /// </summary>
        public static bool operator ==(TileLight left, TileLight right)
        {
            return left.Lighting.PackedValue == right.Lighting.PackedValue;
        }

        public static bool operator !=(TileLight left, TileLight right)
        {
            return left.Lighting.PackedValue != right.Lighting.PackedValue;
        }

        public override string ToString()
        {
            var builder = new StringBuilder();
            builder.Append('{');
            builder.Append(Lighting.ToString());
            builder.Append('}');
            return builder.ToString();
        }

        /// <summary>
        /// White wraps RootedColor.White and Zero wraps RootedColor.Transparent.
        /// </summary>
        public static TileLight White = new TileLight { Lighting = RootedColor.White };
        public static TileLight Zero = new TileLight { Lighting = RootedColor.Transparent };

        /// <summary>
        /// Returns a new light combined through ColorMath.Max; this struct's fields are not
        /// changed.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [TargetedPatchingOptOut("")]
        public TileLight Max(TileLight temp)
        {
            return new TileLight
            {
                Lighting = ColorMath.Max(Lighting, temp.Lighting)
            };
        }

        /// <summary>
        /// Same as Max but combined through ColorMath.MaxIgnoreAlpha.
        /// </summary>
        public TileLight MaxIgnoreAlpha(TileLight temp)
        {
            return new TileLight
            {
                Lighting = ColorMath.MaxIgnoreAlpha(Lighting, temp.Lighting)
            };
        }
    }
}
