/*
 * Orders chunk keys for building by how far their centers lie from a point. BuildComparer turns a
 * key into a pair of its center offset and a weighted squared distance. Sorting those pairs with
 * this comparer puts the nearest first, and UnbuildComparer turns an offset back into the key
 * using the same center.
 */
using System.Collections.Generic;
using Plukit.Base;
using Dornenor.Collections;

namespace Dornenor.Lod {

	public sealed class BuildKeySorter : IComparer<Pair<Vector4I, long>> {
		/// <summary>
		/// Ties on the weight fall back to |dy|, then X, then Z, then signed Y, so two pairs
		/// compare equal only when their offsets match.
		/// </summary>
		public int Compare(Pair<Vector4I, long> a, Pair<Vector4I, long> b) {
			long aInt = a.B;
			long bInt = b.B;
			if (aInt < bInt) {
				return -1;
			}
			if (aInt > bInt) {
				return 1;
			}

			int ai1 = a.A.Y;
			int bi1 = b.A.Y;

			aInt = ai1;
			bInt = bi1;
			if (aInt < 0) {
				aInt = -aInt;
			}
			if (bInt < 0) {
				bInt = -bInt;
			}

			if (aInt < bInt) {
				return -1;
			}
			if (aInt > bInt) {
				return 1;
			}

			int ai0 = a.A.X;
			int bi0 = b.A.X;
			if (ai0 < bi0) {
				return -1;
			}
			if (ai0 > bi0) {
				return 1;
			}

			int ai2 = a.A.Z;
			int bi2 = b.A.Z;
			if (ai2 < bi2) {
				return -1;
			}
			if (ai2 > bi2) {
				return 1;
			}

			if (ai1 < bi1) {
				return -1;
			}
			if (ai1 > bi1) {
				return 1;
			}

			return 0;
		}

		public Pair<Vector4I, long> BuildComparer(Vector3I center, Vector4I a) {
			// Side length is 1 << (W + 5). For W = 0 that is 32, so the half is 16, and a key at X
			// = 64 with center X = 70 gets dx = 10.
			int halfSideLength = (1 << (a.W + 2 + 3)) / 2;

			int dx = a.X + halfSideLength - center.X;
			int dy = a.Y + halfSideLength - center.Y;
			int dz = a.Z + halfSideLength - center.Z;

			// Vertical offset counts three times, so a chunk 10 above ranks with one about 17 away
			// horizontally.
			return new Pair<Vector4I, long>(
				new Vector4I(
					dx,
					dy,
					dz,
					a.W
				),
				(long)dx * dx + (long)dz * dz + (long)dy * dy * 3L
			);
		}

		public Vector4I UnbuildComparer(Vector3I center, Pair<Vector4I, long> e) {
			// Reverses BuildComparer: dx = 10 with half 16 and center 70 gives back 64.
			int halfSideLength = (1 << (e.A.W + 2 + 3)) / 2;

			int x = e.A.X - halfSideLength + center.X;
			int y = e.A.Y - halfSideLength + center.Y;
			int z = e.A.Z - halfSideLength + center.Z;

			return new Vector4I(
				x,
				y,
				z,
				e.A.W
			);
		}
	}
}
