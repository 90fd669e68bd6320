/*
 * Packs a 32-bit color with red in the lowest byte, then green, blue, and alpha in the highest.
 * Equality, hashing, and the constants all work on the packed value, and each byte property reads
 * or replaces its own byte while leaving the others as they are.
 */
using System.Runtime;
using System.Runtime.CompilerServices;
using Plukit.Base;
using Dornenor.Core;

namespace Dornenor.Draw
{
	public struct RootedColor : System.IEquatable<RootedColor>
	{
		public uint PackedValue;
		
		private RootedColor(uint packedValue)
		{
			PackedValue = packedValue;
		}

		/// <summary>
		/// Nothing is masked, so each argument must be 0 to 255. An r of 256 would set green's low
		/// bit, and a negative value would fill the higher bytes with ones.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		[TargetedPatchingOptOut("")]
		public RootedColor(int r, int g, int b, int a)
		{
			g <<= 8;
			b <<= 16;
			a <<= 24;
			PackedValue = (uint) (r | g | b | a);
		}

		public byte R
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			[TargetedPatchingOptOut("")]
			get { return (byte) PackedValue; }
			set { PackedValue = (PackedValue & 0xffffff00) | (value); }
		}

		public byte G
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			[TargetedPatchingOptOut("")]
			get { return (byte) (PackedValue >> 8); }
			set { PackedValue = (PackedValue & 0xffff00ff) | (((uint) value) << 8); }
		}

		public byte B
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			[TargetedPatchingOptOut("")]
			get { return (byte) (PackedValue >> 16); }
			set { PackedValue = (PackedValue & 0xff00ffff) | (((uint) value) << 16); }
		}

		public byte A
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			[TargetedPatchingOptOut("")]
			get { return (byte) (PackedValue >> 24); }
			set { PackedValue = (PackedValue & 0x00ffffff) | (((uint) value) << 24); }
		}
		
		public static RootedColor Transparent = new RootedColor(0x00000000);
		public static RootedColor White = new RootedColor(0xffffffff);
		/// <summary>
		/// Opaque black: alpha is 255 and red, green, and blue are zero.
		/// </summary>
		public static RootedColor Black = new RootedColor(0xff000000);

		public override string ToString()
		{
		    return string.Format(System.Globalization.CultureInfo.CurrentCulture, "{{R:{0} G:{1} B:{2} A:{3}}}", R, G, B, A);
		}

		public override int GetHashCode()
		{
			return (int) PackedValue;
		}

		public override bool Equals(object obj)
		{
			if (obj is RootedColor)
				return PackedValue == ((RootedColor) obj).PackedValue;
			return false;
		}

		public bool Equals(RootedColor other)
		{
			return PackedValue == other.PackedValue;
		}

        bool System.IEquatable<RootedColor>.Equals(RootedColor other)
        {
            return PackedValue == other.PackedValue;
        }

		public static bool operator ==(RootedColor a, RootedColor b)
		{
			return a.PackedValue == b.PackedValue;
		}

		public static bool operator !=(RootedColor a, RootedColor b)
		{
			return a.PackedValue != b.PackedValue;
		}

		/// <summary>
		/// Scales red, green, and blue to the range 0 to 1 by dividing by 255; alpha is dropped.
		/// </summary>
		public Vector3F ToVector3F()
		{
			Vector3F result;
			result.X = (byte) (PackedValue) / 255f;
			result.Y = (byte) (PackedValue >> 8) / 255f;
			result.Z = (byte) (PackedValue >> 16) / 255f;
			return result;
		}

		/// <summary>
		/// Takes the larger value of each channel on its own, so the result can combine channels
		/// from both colors.
		/// </summary>
		public static RootedColor Max(RootedColor a, RootedColor b)
		{
			return new RootedColor((a.R > b.R ? a.R : b.R),
				(a.G > b.G ? a.G : b.G),
				(a.B > b.B ? a.B : b.B),
				(a.A > b.A ? a.A : b.A));
		}
	}
}
