// Stands in for Plukit.Base's Extensions and StringExtensions classes (the maker's base library,
// outside this repository): small helpers on numbers, strings and collections. Written from the
// callers in src/. (The number extension methods themselves are in NumberExtensions.)
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace Plukit.Base {
	/// <summary>General helpers: plain static number helpers, emptiness checks and collection extensions.</summary>
	public static class Extensions {
		private static readonly DeterministicRandom SharedRandom = new DeterministicRandom();

		// ---- numbers (plain static calls; the extension forms are in NumberExtensions) ----------

		public static int Clamp(int value, int min, int max) {
			return value < min ? min : value > max ? max : value;
		}

		public static float Clamp(float value, float min, float max) {
			return value < min ? min : value > max ? max : value;
		}

		public static double Clamp(double value, double min, double max) {
			return value < min ? min : value > max ? max : value;
		}

		public static float Min(params float[] values) {
			float result = values[0];
			for (int i = 1; i < values.Length; i++) if (values[i] < result) result = values[i];
			return result;
		}

		public static float Max(params float[] values) {
			float result = values[0];
			for (int i = 1; i < values.Length; i++) if (values[i] > result) result = values[i];
			return result;
		}

		public static double Lerp(double from, double to, double amount) {
			return from + (to - from) * amount;
		}

		/// <summary>Where value lies between from and to, as 0..1 (clamped); 0 when from equals to.</summary>
		public static float ClampedInverseLerp(long value, long from, long to) {
			if (from == to) return 0f;
			var t = (float)((double)(value - from) / (to - from));
			return t < 0f ? 0f : t > 1f ? 1f : t;
		}

		// ---- emptiness -------------------------------------------------------------------------

		public static bool IsNullOrEmpty(this string value) {
			return string.IsNullOrEmpty(value);
		}

		public static bool IsNullOrEmpty<T>(this T[] array) {
			return array == null || array.Length == 0;
		}

		public static bool IsNullOrEmpty<T>(this ICollection<T> collection) {
			return collection == null || collection.Count == 0;
		}

		/// <summary>True when the sequence has no items.</summary>
		public static bool Empty<T>(this IEnumerable<T> source) {
			var collection = source as ICollection<T>;
			if (collection != null) return collection.Count == 0;
			var readOnly = source as IReadOnlyCollection<T>;
			if (readOnly != null) return readOnly.Count == 0;
			using (var e = source.GetEnumerator()) return !e.MoveNext();
		}

		// ---- collections ------------------------------------------------------------------------

		public static void AddAll<T>(this ICollection<T> target, IEnumerable<T> items) {
			var list = target as List<T>;
			if (list != null) {
				list.AddRange(items);
				return;
			}
			foreach (var item in items) target.Add(item);
		}

		public static void EnqueueRange<T>(this Queue<T> queue, IEnumerable<T> items) {
			foreach (var item in items) queue.Enqueue(item);
		}

		public static void Shuffle<T>(this IList<T> list, DeterministicRandom random) {
			random.Shuffle(list);
		}

		/// <summary>Shuffles a play list for its next pass: as Shuffle, but the entry that was last
		/// (just played) does not come first, so no song plays twice in a row across passes.</summary>
		public static void SongShuffle<T>(this IList<T> list, DeterministicRandom random) {
			if (list.Count < 2) return;
			T justPlayed = list[list.Count - 1];
			random.Shuffle(list);
			if (!EqualityComparer<T>.Default.Equals(list[0], justPlayed)) return;
			int other = 1 + random.Next(list.Count - 1);
			list[0] = list[other];
			list[other] = justPlayed;
		}

		public static void Shuffle<T>(this IList<T> list) {
			lock (SharedRandom) {
				SharedRandom.Shuffle(list);
			}
		}

		/// <summary>The first item; throws when the list is empty.</summary>
		public static T First<T>(this IList<T> list) {
			if (list.Count == 0) throw new InvalidOperationException("The list is empty.");
			return list[0];
		}

		/// <summary>Sorts the list in place by key; items with equal keys keep their order.</summary>
		public static void SortBy<T, TKey>(this List<T> list, Func<T, TKey> key) {
			var sorted = list.OrderBy(key).ToArray();
			list.Clear();
			list.AddRange(sorted);
		}

		public static Dictionary<string, T> ToStringKeyedDictionary<T>(this IEnumerable<T> items, Func<T, string> key) {
			var result = new Dictionary<string, T>();
			foreach (var item in items) result.Add(key(item), item);
			return result;
		}

		public static HashSet<T> ToSet<T>(this IEnumerable<T> items) {
			return new HashSet<T>(items);
		}

		/// <summary>True when the two share at least one item.</summary>
		public static bool HasIntersection<T>(this IEnumerable<T> first, IEnumerable<T> second) {
			if (first == null || second == null) return false;
			var set = first as ISet<T>;
			if (set != null) return set.Overlaps(second);
			set = second as ISet<T>;
			if (set != null) return set.Overlaps(first);
			return first.Intersect(second).Any();
		}

		/// <summary>The last item; throws when the list is empty.</summary>
		public static T Last<T>(this IList<T> list) {
			if (list.Count == 0) throw new InvalidOperationException("The list is empty.");
			return list[list.Count - 1];
		}

		/// <summary>Reverses the list in place.</summary>
		public static void ReverseValues<T>(this List<T> list) {
			list.Reverse();
		}

		/// <summary>Removes every item the predicate picks (it may dispose them); the items are picked first, then removed.</summary>
		public static void RemoveAllRecursive<T>(this ICollection<T> collection, Func<T, bool> predicate) {
			var remove = new List<T>();
			foreach (var item in collection) {
				if (predicate(item)) remove.Add(item);
			}
			foreach (var item in remove) collection.Remove(item);
		}

		public static int RemoveAll<T>(this HashSet<T> set, Predicate<T> predicate) {
			return set.RemoveWhere(predicate);
		}

		/// <summary>The items in a new list, sorted by comparison (equal items keep their order).</summary>
		public static List<T> Sorted<T>(this IEnumerable<T> items, Comparison<T> comparison) {
			var indexed = items.Select((item, index) => new KeyValuePair<int, T>(index, item)).ToList();
			indexed.Sort((a, b) => {
				int c = comparison(a.Value, b.Value);
				return c != 0 ? c : a.Key.CompareTo(b.Key);
			});
			return indexed.Select(p => p.Value).ToList();
		}

		public static Dictionary<TKey, TValue> ToDictionary<TKey, TValue>(this IEnumerable<KeyValuePair<TKey, TValue>> pairs) {
			var result = new Dictionary<TKey, TValue>();
			foreach (var pair in pairs) result[pair.Key] = pair.Value;
			return result;
		}

		/// <summary>The items' strings joined with separator.</summary>
		public static string JoinStrings<T>(this IEnumerable<T> items, string separator) {
			return string.Join(separator, items);
		}
	}

	/// <summary>Helpers on strings.</summary>
	public static class StringExtensions {
		/// <summary>The text followed by each of the others, in order.</summary>
		public static string Concat(this string first, params string[] rest) {
			return first + string.Concat(rest);
		}

		/// <summary>A yes/no word ("true", "on", "yes", "1"...) as a bool; anything else throws.</summary>
		public static bool Parse(this string value) {
			bool result;
			if (!value.TryParse(out result)) throw new FormatException("Not a yes/no value: " + value);
			return result;
		}

		public static bool TryParse(this string value, out bool result) {
			switch ((value ?? "").Trim().ToLowerInvariant()) {
				case "true": case "on": case "yes": case "y": case "1": case "enable": case "enabled":
					result = true;
					return true;
				case "false": case "off": case "no": case "n": case "0": case "disable": case "disabled":
					result = false;
					return true;
			}
			result = false;
			return false;
		}

		/// <summary>path relative to root, with '/' separators (path itself when it is not under root).</summary>
		public static string MakePathRelative(this string root, string path) {
			var fullRoot = Path.GetFullPath(root).Replace('\\', '/').TrimEnd('/') + "/";
			var fullPath = Path.GetFullPath(path).Replace('\\', '/');
			var comparison = Path.DirectorySeparatorChar == '\\' ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
			if (fullPath.StartsWith(fullRoot, comparison)) return fullPath.Substring(fullRoot.Length);
			return fullPath;
		}

		/// <summary>string.Format with the invariant culture: the format is this string.</summary>
		public static string FormatInvariantCulture(this string format, params object[] args) {
			return string.Format(CultureInfo.InvariantCulture, format, args);
		}

		public static bool IsValidServername(this string name) {
			return Checks.IsValidServername(name);
		}
	}

	/// <summary>Cached decimal strings of small numbers, for the numbered keys of blob lists.</summary>
	public static class IntegerStrings {
		private const int CacheSize = 4096;
		private static readonly string[] Cache = BuildCache();

		private static string[] BuildCache() {
			var cache = new string[CacheSize];
			for (int i = 0; i < CacheSize; i++) cache[i] = i.ToString(CultureInfo.InvariantCulture);
			return cache;
		}

		public static string ToString(int value) {
			if (value >= 0 && value < CacheSize) return Cache[value];
			return value.ToString(CultureInfo.InvariantCulture);
		}
	}

	/// <summary>Checks on names the player types.</summary>
	public static class Checks {
		// GameContext.ContentPath refuses a storage name that fails IsValidServername as not "between
		// 3 and 16 characters long"; the start menu's too-short/too-long checks share these bounds.
		private const int MinStorageNameLength = 3;
		private const int MaxStorageNameLength = 16;

		/// <summary>3 to 32 letters, digits, '_', '-' or '.'.</summary>
		public static bool IsValidUsername(string name) {
			if (string.IsNullOrEmpty(name) || name.Length < 3 || name.Length > 32) return false;
			foreach (var c in name) {
				if (!(char.IsLetterOrDigit(c) || c == '_' || c == '-' || c == '.')) return false;
			}
			return true;
		}

		/// <summary>
		/// A name that can be a folder name on every system: not too short or too long, no path or
		/// reserved characters, not only dots or spaces, no leading or trailing space.
		/// </summary>
		public static bool IsValidServername(string name) {
			if (IsLocalContentStorageNameTooShort(name) || IsLocalContentStorageNameTooLong(name)) return false;
			if (name.Trim() != name || name.Trim('.', ' ').Length == 0) return false;
			foreach (var c in name) {
				if (c < 32 || "<>:\"/\\|?*".IndexOf(c) >= 0) return false;
			}
			var upper = name.ToUpperInvariant();
			var dot = upper.IndexOf('.');
			var stem = dot < 0 ? upper : upper.Substring(0, dot);
			switch (stem) {
				case "CON": case "PRN": case "AUX": case "NUL":
				case "COM1": case "COM2": case "COM3": case "COM4": case "COM5": case "COM6": case "COM7": case "COM8": case "COM9":
				case "LPT1": case "LPT2": case "LPT3": case "LPT4": case "LPT5": case "LPT6": case "LPT7": case "LPT8": case "LPT9":
					return false;
			}
			return true;
		}

		public static bool IsLocalContentStorageNameTooShort(string name) {
			return name == null || name.Trim().Length < MinStorageNameLength;
		}

		public static bool IsLocalContentStorageNameTooLong(string name) {
			return name != null && name.Length > MaxStorageNameLength;
		}
	}

	/// <summary>Whether a debugger is attached.</summary>
	public static class Debug {
		public static bool IsDebuggerAttached {
			get { return System.Diagnostics.Debugger.IsAttached; }
		}
	}

	/// <summary>Which runtime the program runs on.</summary>
	public static class ClrDetection {
		private static readonly bool Mono = Type.GetType("Mono.Runtime") != null;

		public static bool IsMono() {
			return Mono;
		}

		/// <summary>True on the MonoGame framework (this build uses FNA, so never).</summary>
		public static bool IsMonogame() {
			return false;
		}

		/// <summary>True when running under Wine on another system.</summary>
		public static bool IsWine() {
			if (Environment.OSVersion.Platform != PlatformID.Win32NT) return false;
			try {
				return Microsoft.Win32.Registry.LocalMachine.OpenSubKey("Software\\Wine") != null;
			} catch {
				return false;
			}
		}
	}

	/// <summary>Stops worker threads.</summary>
	public static class ThreadHelper {
		/// <summary>
		/// Waits for the thread to finish (it must have been told to stop), at most 10 seconds, then
		/// interrupts it if it is still running; thread is set to null.
		/// </summary>
		public static void Dispose(ref System.Threading.Thread thread) {
			var t = thread;
			thread = null;
			if (t == null) return;
			if (t == System.Threading.Thread.CurrentThread) return;
			if ((t.ThreadState & System.Threading.ThreadState.Unstarted) != 0) return;
			if (!t.Join(TimeSpan.FromSeconds(10))) {
				try {
					t.Interrupt();
				} catch {
					// the thread ended meanwhile
				}
			}
		}
	}

	/// <summary>Interpolation between two values.</summary>
	public static class Interpolation {
		public static float Linear(float amount, float from, float to) {
			return from + (to - from) * amount;
		}

		public static double Linear(double amount, double from, double to) {
			return from + (to - from) * amount;
		}

		public static double Smoohtstep(double amount, double from, double to) {
			var t = amount < 0.0 ? 0.0 : amount > 1.0 ? 1.0 : amount;
			t = t * t * (3.0 - 2.0 * t);
			return from + (to - from) * t;
		}

		/// <summary>Linear interpolation the short way round a range that wraps from max to min.</summary>
		public static float LinearWrap(float amount, float from, float to, float min, float max) {
			var range = max - min;
			var delta = (to - from) % range;
			if (delta > range / 2) delta -= range;
			else if (delta < -range / 2) delta += range;
			var result = from + delta * amount;
			result = (result - min) % range;
			if (result < 0) result += range;
			return result + min;
		}
	}
}

namespace Plukit.Base.Platform {
	/// <summary>Stands in for Plukit.Base.Platform.MemOps: raw memory copies.</summary>
	public static unsafe class MemOps {
		public static void CopyBinary(void* destination, void* source, int length) {
			Buffer.MemoryCopy(source, destination, length, length);
		}

		public static void CopyBinary(void* destination, byte[] source, int length) {
			if (length > source.Length) throw new ArgumentOutOfRangeException("length");
			fixed (byte* s = source) Buffer.MemoryCopy(s, destination, length, length);
		}

		/// <summary>
		/// Copies byteCount bytes from source (starting at element sourceIndex of sourceElementSize
		/// bytes, of sourceLength elements) to destination (likewise), checking both bounds.
		/// </summary>
		public static void Copy(void* source, int sourceIndex, int sourceLength, int sourceElementSize, void* destination, int destinationIndex, int destinationLength, int destinationElementSize, int byteCount) {
			if (sourceIndex < 0 || destinationIndex < 0 || byteCount < 0) throw new ArgumentOutOfRangeException();
			long sourceAvailable = (long)(sourceLength - sourceIndex) * sourceElementSize;
			long destinationAvailable = (long)(destinationLength - destinationIndex) * destinationElementSize;
			if (byteCount > sourceAvailable || byteCount > destinationAvailable) throw new ArgumentOutOfRangeException("byteCount");
			Buffer.MemoryCopy((byte*)source + (long)sourceIndex * sourceElementSize, (byte*)destination + (long)destinationIndex * destinationElementSize, destinationAvailable, byteCount);
		}
	}
}
