// Stands in for Plukit.Base.DeterministicRandom (the maker's base library): a seedable random
// number source whose draws are reproducible from the seed (world generation, spawns, choices).
// xoshiro256** seeded through SplitMix64. Written from the callers in src/.
using System;
using System.Collections.Generic;
using System.Security.Cryptography;

namespace Plukit.Base
{
	public sealed class DeterministicRandom
	{
		private ulong _s0, _s1, _s2, _s3;

		/// <summary>Starts from seed 0, so two new instances draw the same numbers.</summary>
		public DeterministicRandom()
		{
			Reseed(0L);
		}

		public DeterministicRandom(long seed)
		{
			Reseed(seed);
		}

		/// <summary>Restarts the sequence: the same seed gives the same draws again.</summary>
		public void Reseed(long seed)
		{
			ulong x = unchecked((ulong)seed);
			_s0 = SplitMix(ref x);
			_s1 = SplitMix(ref x);
			_s2 = SplitMix(ref x);
			_s3 = SplitMix(ref x);
		}

		/// <summary>Reseeds from the system's cryptographic source, for draws that must not repeat between runs.</summary>
		public void StrongReseed()
		{
			var bytes = new byte[8];
			using (var rng = new RNGCryptoServiceProvider()) {
				rng.GetBytes(bytes);
			}
			Reseed(BitConverter.ToInt64(bytes, 0));
		}

		private static ulong SplitMix(ref ulong x)
		{
			unchecked {
				x += 0x9E3779B97F4A7C15UL;
				ulong z = x;
				z = (z ^ (z >> 30)) * 0xBF58476D1CE4E5B9UL;
				z = (z ^ (z >> 27)) * 0x94D049BB133111EBUL;
				return z ^ (z >> 31);
			}
		}

		private static ulong Rotl(ulong x, int k)
		{
			return (x << k) | (x >> (64 - k));
		}

		private ulong NextUInt64()
		{
			unchecked {
				ulong result = Rotl(_s1 * 5, 7) * 9;
				ulong t = _s1 << 17;
				_s2 ^= _s0;
				_s3 ^= _s1;
				_s1 ^= _s2;
				_s0 ^= _s3;
				_s2 ^= t;
				_s3 = Rotl(_s3, 45);
				return result;
			}
		}

		/// <summary>Uniform in [0, bound), bound > 0, without modulo bias.</summary>
		private ulong NextBelow(ulong bound)
		{
			if (bound == 0) return 0;
			ulong limit = ulong.MaxValue - ulong.MaxValue % bound;
			ulong value;
			do {
				value = NextUInt64();
			} while (value >= limit);
			return value % bound;
		}

		/// <summary>A non-negative int.</summary>
		public int Next()
		{
			return (int)(NextUInt64() >> 33);
		}

		/// <summary>0 &lt;= result &lt; maxValue (0 when maxValue &lt;= 0).</summary>
		public int Next(int maxValue)
		{
			if (maxValue <= 0) return 0;
			return (int)NextBelow((ulong)maxValue);
		}

		/// <summary>minValue &lt;= result &lt; maxValue (minValue when the range is empty).</summary>
		public int Next(int minValue, int maxValue)
		{
			if (maxValue <= minValue) return minValue;
			return (int)(minValue + (long)NextBelow((ulong)((long)maxValue - minValue)));
		}

		public long NextLong()
		{
			return unchecked((long)NextUInt64());
		}

		/// <summary>minValue &lt;= result &lt; maxValue (minValue when the range is empty).</summary>
		public long NextLong(long minValue, long maxValue)
		{
			if (maxValue <= minValue) return minValue;
			return unchecked(minValue + (long)NextBelow((ulong)(maxValue - minValue)));
		}

		/// <summary>0 &lt;= result &lt; 1.</summary>
		public double NextDouble()
		{
			return (NextUInt64() >> 11) * (1.0 / (1UL << 53));
		}

		public double NextDouble(double minValue, double maxValue)
		{
			return minValue + NextDouble() * (maxValue - minValue);
		}

		/// <summary>0 &lt;= result &lt; 1.</summary>
		public float NextFloat()
		{
			return (NextUInt64() >> 40) * (1.0f / (1 << 24));
		}

		public float NextFloat(float minValue, float maxValue)
		{
			return minValue + NextFloat() * (maxValue - minValue);
		}

		public bool NextBool()
		{
			return (NextUInt64() >> 63) != 0;
		}

		private const string ReadableLetters = "abcdefghjkmnpqrstuvwxyz23456789";

		/// <summary>A short random code of letters and digits that are hard to mix up (no i, l, o, 0, 1).</summary>
		public string NextReadableCode()
		{
			var chars = new char[8];
			for (int i = 0; i < chars.Length; i++) chars[i] = ReadableLetters[Next(ReadableLetters.Length)];
			return new string(chars);
		}

		/// <summary>One element, each equally likely; the default value for an empty list.</summary>
		public T Pick<T>(IList<T> list)
		{
			if (list.Count == 0) return default(T);
			return list[Next(list.Count)];
		}

		/// <summary>Fisher-Yates shuffle in place.</summary>
		public void Shuffle<T>(IList<T> list)
		{
			for (int i = list.Count - 1; i > 0; i--) {
				int j = Next(i + 1);
				T swap = list[i];
				list[i] = list[j];
				list[j] = swap;
			}
		}

		/// <summary>Index of an entry, chosen with a chance proportional to its weight (the key).
		/// Entries with weight 0 or less are never chosen unless all are.</summary>
		public int WeighedIndex<T>(IList<KeyValuePair<double, T>> options)
		{
			return WeighedIndex(options, options.Count);
		}

		private int WeighedIndex<T>(IList<KeyValuePair<double, T>> options, int count)
		{
			if (count <= 0) throw new ArgumentException("Cannot choose from no options.");
			double total = 0;
			for (int i = 0; i < count; i++) {
				if (options[i].Key > 0) total += options[i].Key;
			}
			if (total <= 0) return Next(count);
			double need = NextDouble() * total;
			int last = 0;
			for (int i = 0; i < count; i++) {
				double weight = options[i].Key;
				if (weight <= 0) continue;
				last = i;
				if (need < weight) return i;
				need -= weight;
			}
			return last;
		}

		/// <summary>As WeighedChoice, among the first count entries only.</summary>
		public T WeighedChoice<T>(IList<KeyValuePair<double, T>> options, int count)
		{
			return options[WeighedIndex(options, count)].Value;
		}

		/// <summary>Builds the chosen factory's result.</summary>
		public T WeighedChoice<T>(IList<KeyValuePair<double, Func<T>>> options)
		{
			return options[WeighedIndex(options, options.Count)].Value();
		}

		/// <summary>Builds the result of a factory chosen among the listed ones, each with a chance
		/// proportional to its weight (the key).</summary>
		public T WeighedChoice<T>(params KeyValuePair<double, Func<T>>[] options)
		{
			return WeighedChoice((IList<KeyValuePair<double, Func<T>>>)options);
		}

		/// <summary>A cheap hash of a position, for picks that must depend only on where they are.</summary>
		public static long BuildBadHash(long x, long y, long z)
		{
			unchecked {
				ulong h = (ulong)x * 0x9E3779B97F4A7C15UL;
				h ^= (ulong)y * 0xC2B2AE3D27D4EB4FUL + (h << 6) + (h >> 2);
				h ^= (ulong)z * 0x165667B19E3779F9UL + (h << 6) + (h >> 2);
				return (long)h;
			}
		}

		/// <summary>A number from min to max, both included, fixed by the hash alone.</summary>
		public static int BadRandom(long hash, int min, int max)
		{
			if (max <= min) return min;
			ulong x = unchecked((ulong)hash);
			ulong mixed = SplitMix(ref x);
			ulong range = (ulong)((long)max - min + 1);
			return (int)(min + (long)(mixed % range));
		}
	}
}
