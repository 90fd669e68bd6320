// Stands in for Plukit.Base.Timestep (the maker's base library): the game's time value, a count of
// microseconds on the simulation clock. Written from the callers in src/.
using System;
using System.Globalization;

namespace Plukit.Base
{
	[Serializable]
	public struct Timestep : IEquatable<Timestep>, IComparable<Timestep>, IComparable
	{
		public const int UnitsPerSecond = 1000000;
		public const int MicrosecondsPerSecond = 1000000;
		public const int MicrosecondsPerMillisecond = 1000;
		public const int UnitsPerMillisecond = 1000;

		/// <summary>No time set: the default value, step 0. The clock's real steps start after it,
		/// so an unset field (default(Timestep)) reads as null.</summary>
		public static readonly Timestep Null = default(Timestep);
		public static readonly Timestep Zero = new Timestep(0L);

		/// <summary>Microseconds since the clock's start.</summary>
		public readonly long Step;

		public Timestep(long step)
		{
			Step = step;
		}

		public bool IsNull()
		{
			return Step == 0L;
		}

		public static Timestep Max(Timestep a, Timestep b)
		{
			return a.Step >= b.Step ? a : b;
		}

		public static Timestep operator +(Timestep a, long b)
		{
			return new Timestep(a.Step + b);
		}

		/// <summary>Later by the span (TimeSpan ticks are 100 ns; a step is 1 microsecond).</summary>
		public static Timestep operator +(Timestep a, TimeSpan b)
		{
			return new Timestep(a.Step + b.Ticks / 10);
		}

		public static Timestep operator -(Timestep a, long b)
		{
			return new Timestep(a.Step - b);
		}

		public static long operator -(Timestep a, Timestep b)
		{
			return a.Step - b.Step;
		}

		public static bool operator ==(Timestep a, Timestep b) { return a.Step == b.Step; }
		public static bool operator !=(Timestep a, Timestep b) { return a.Step != b.Step; }
		public static bool operator <(Timestep a, Timestep b) { return a.Step < b.Step; }
		public static bool operator >(Timestep a, Timestep b) { return a.Step > b.Step; }
		public static bool operator <=(Timestep a, Timestep b) { return a.Step <= b.Step; }
		public static bool operator >=(Timestep a, Timestep b) { return a.Step >= b.Step; }

		public bool Equals(Timestep other)
		{
			return Step == other.Step;
		}

		public override bool Equals(object obj)
		{
			return obj is Timestep && ((Timestep)obj).Step == Step;
		}

		public override int GetHashCode()
		{
			return Step.GetHashCode();
		}

		public int CompareTo(Timestep other)
		{
			return Step.CompareTo(other.Step);
		}

		public int CompareTo(object obj)
		{
			if (obj == null) return 1;
			return CompareTo((Timestep)obj);
		}

		public override string ToString()
		{
			return Step.ToString(CultureInfo.InvariantCulture);
		}
	}
}
