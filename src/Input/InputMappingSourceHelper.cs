/*
 * Builds a value-to-name table for InputMappingSource once, which InputMapping.ToBlob uses for the
 * "source" key. It also offers a bit-flag test and a comparer that compares and hashes by integer
 * value.
 */
using System.Collections.Generic;
using System.Linq;

namespace Dornenor.Input {
	public static class InputMappingSourceHelper {
		public static readonly Dictionary<InputMappingSource, string> Mapping = new Dictionary<InputMappingSource, string>();
		public static string[] Names;
		public static InputMappingSource[] Values;
		public static IEqualityComparer<InputMappingSource> EqualityComparer = new Comparer();

		static InputMappingSourceHelper() {
			Names = System.Enum.GetNames(typeof(InputMappingSource));
			Values = System.Enum.GetValues(typeof(InputMappingSource)).AsQueryable().Cast<InputMappingSource>().ToArray();
			for (var i = 0; i < Names.Length; i++) {
				Mapping.Add(Values[i], Names[i]);
			}
		}

		/// <summary>
		/// True only when every bit of flag is set in value. For example, value 0b101 with flag
		/// 0b100 gives true, and a zero flag always gives true.
		/// </summary>
		public static bool HasFlag(InputMappingSource value, InputMappingSource flag) {
			return (value & flag) == flag;
		}

		private class Comparer : IEqualityComparer<InputMappingSource> {
			bool IEqualityComparer<InputMappingSource>.Equals(InputMappingSource x, InputMappingSource y) {
				return x == y;
			}

			int IEqualityComparer<InputMappingSource>.GetHashCode(InputMappingSource obj) {
				return (int) obj;
			}
		}
	}
}
