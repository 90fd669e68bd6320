/*
 * Packs four values of any types into one struct key, with equality and hashing done part by part
 * through each type's default comparer.
 */
using System.Collections.Generic;

namespace Dornenor.Rendering {
	/// <summary>
	/// Four values compared as one key, as the hotbar's control-hint cache uses it.
	/// </summary>
	public struct Quad<TA, TB, TC, TD> : System.IEquatable<Quad<TA, TB, TC, TD>> {
		public TA A;
		public TB B;
		public TC C;
		public TD D;

		public Quad(TA a, TB b, TC c, TD d) {
			A = a;
			B = b;
			C = c;
			D = d;
		}

		public bool Equals(Quad<TA, TB, TC, TD> other) {
			return
				EqualityComparer<TA>.Default.Equals(A, other.A) &&
				EqualityComparer<TB>.Default.Equals(B, other.B) &&
				EqualityComparer<TC>.Default.Equals(C, other.C) &&
				EqualityComparer<TD>.Default.Equals(D, other.D);
		}

		public override bool Equals(object obj) {
			// A null or any other boxed type, including a Quad with different type arguments,
			// fails this test and is never equal.
			if (!(obj is Quad<TA, TB, TC, TD>)) return false;
			return Equals((Quad<TA, TB, TC, TD>)obj);
		}

		public override int GetHashCode() {
			unchecked {
				// Ints hash to themselves, so (1, 2, 3, 4) gives 1, then 1*31+2 = 33, 33*31+3 =
				// 1026, then 1026*31+4 = 31810. Swapping two parts changes the result, and
				// unchecked lets large hashes wrap instead of throwing.
				var hash = EqualityComparer<TA>.Default.GetHashCode(A);
				hash = hash * 31 + EqualityComparer<TB>.Default.GetHashCode(B);
				hash = hash * 31 + EqualityComparer<TC>.Default.GetHashCode(C);
				hash = hash * 31 + EqualityComparer<TD>.Default.GetHashCode(D);
				return hash;
			}
		}
	}
}
