// Stands in for the number extension methods of Plukit.Base (the maker's base library): clamping,
// wrapping into a range, interpolation and checked narrowing casts. Written from the callers in src/.
using System;
using System.Globalization;

namespace Plukit.Base
{
	public static class NumberExtensions
	{
		public static int Clamp(this int value, int min, int max)
		{
			return value < min ? min : value > max ? max : value;
		}

		public static long Clamp(this long value, long min, long max)
		{
			return value < min ? min : value > max ? max : value;
		}

		public static float Clamp(this float value, float min, float max)
		{
			return value < min ? min : value > max ? max : value;
		}

		public static double Clamp(this double value, double min, double max)
		{
			return value < min ? min : value > max ? max : value;
		}

		/// <summary>Wraps into [min, max): min + (value - min) modulo (max - min), never negative.</summary>
		public static int Wrap(this int value, int min, int max)
		{
			int range = max - min;
			if (range <= 0) return min;
			int offset = (value - min) % range;
			if (offset < 0) offset += range;
			return min + offset;
		}

		public static long Wrap(this long value, long min, long max)
		{
			long range = max - min;
			if (range <= 0) return min;
			long offset = (value - min) % range;
			if (offset < 0) offset += range;
			return min + offset;
		}

		public static float Wrap(this float value, float min, float max)
		{
			float range = max - min;
			if (range <= 0) return min;
			float offset = (value - min) % range;
			if (offset < 0) offset += range;
			return min + offset;
		}

		public static double Wrap(this double value, double min, double max)
		{
			double range = max - min;
			if (range <= 0) return min;
			double offset = (value - min) % range;
			if (offset < 0) offset += range;
			return min + offset;
		}

		/// <summary>The modulo that is never negative: 0 &lt;= result &lt; modulus.</summary>
		public static int Mod(this int value, int modulus)
		{
			int result = value % modulus;
			return result < 0 ? result + modulus : result;
		}

		/// <summary>The value, negated when negate is true.</summary>
		public static double Negate(this double value, bool negate)
		{
			return negate ? -value : value;
		}

		public static float Lerp(this float from, float to, float amount)
		{
			return from + (to - from) * amount;
		}

		/// <summary>Interpolates on a circle of values [min, max): takes the shorter way round and
		/// wraps the result back into the range.</summary>
		public static float WrappedLerp(this float from, float to, float amount, float min, float max)
		{
			float range = max - min;
			float delta = (to - from).Wrap(-range / 2f, range / 2f);
			return (from + delta * amount).Wrap(min, max);
		}

		/// <summary>As above, for ends given as floating point numbers (worked out in double, so
		/// large values such as timestep counts keep their precision).</summary>
		public static float ClampedInverseLerp(this long value, double from, double to)
		{
			if (to == from) return value >= to ? 1f : 0f;
			double t = (value - from) / (to - from);
			return (float)(t < 0 ? 0 : t > 1 ? 1 : t);
		}

		/// <summary>The value as a byte; throws OverflowException when it does not fit.</summary>
		public static byte SafeCastToByte(this long value)
		{
			return checked((byte)value);
		}

		/// <summary>The value as an int; throws OverflowException when it does not fit.</summary>
		public static int SafeCastToInt(this long value)
		{
			return checked((int)value);
		}

		/// <summary>The value as an int; throws OverflowException when it does not fit.</summary>
		public static int SafeCastToInt(this ulong value)
		{
			return checked((int)value);
		}

		/// <summary>Where value lies between from and to, as 0..1 (kept within 0..1).</summary>
		public static float ClampedInverseLerp(this float value, float from, float to)
		{
			if (to == from) return value >= to ? 1f : 0f;
			float t = (value - from) / (to - from);
			return t < 0 ? 0 : t > 1 ? 1 : t;
		}

		/// <summary>A byte count for people: "512 bytes", "1.5 KB", "2.25 GB".</summary>
		public static string StrFormatByteSize(this long bytes)
		{
			string[] units = { "KB", "MB", "GB", "TB", "PB", "EB" };
			if (Math.Abs(bytes) < 1024) return bytes.ToString(CultureInfo.InvariantCulture) + " bytes";
			double size = bytes;
			int unit = -1;
			do {
				size /= 1024;
				unit++;
			} while (Math.Abs(size) >= 1024 && unit < units.Length - 1);
			return size.ToString("0.##", CultureInfo.InvariantCulture) + " " + units[unit];
		}
	}
}
