/*
 * Exposes a shared equality comparer for InputAxisCode that treats codes as equal by value and
 * hashes each one to its integer value.
 */
using System.Collections.Generic;

namespace Dornenor.Input {
	internal static class InputAxisCodeHelper {
		internal static IEqualityComparer<InputAxisCode> EqualityComparer = new Comparer();

		private class Comparer : IEqualityComparer<InputAxisCode> {
			bool IEqualityComparer<InputAxisCode>.Equals(InputAxisCode x, InputAxisCode y) {
				return x == y;
			}

			int IEqualityComparer<InputAxisCode>.GetHashCode(InputAxisCode obj) {
				return (int) obj;
			}
		}
	}
}
