/*
 * Builds unit-length directions from the twelve icosahedron corners; each subdivision pass
 * replaces every triangle with four, adding one normalized midpoint per edge. Points are only
 * appended, so earlier indices stay valid for later passes, while the face lists only drive the
 * splitting and are dropped. The doubles are converted to Vector3F at the end.
 */
using System;
using System.Collections.Generic;
using Plukit.Base;

namespace Dornenor.Lighting {
	/// <summary>
	/// Evenly spread directions: the corners of an icosahedron whose faces are split in four
	/// subdivisions times, pushed out onto the unit sphere (12, 42, 162, 642... points).
	/// </summary>
	public static class SphereMaker {
		public static List<Vector3F> BuildPointSphere(int subdivisions) {
			// Zero is allowed and returns just the twelve corners.
			if (subdivisions < 0) throw new ArgumentOutOfRangeException("subdivisions");
			// The golden ratio; the (±1, ±t, 0) triples and their cyclic shifts are the corners of
			// a regular icosahedron.
			var t = (1.0 + Math.Sqrt(5.0)) / 2.0;
			var points = new List<double[]> {
				new[] { -1, t, 0 }, new[] { 1, t, 0 }, new[] { -1, -t, 0 }, new[] { 1, -t, 0 },
				new[] { 0, -1, t }, new[] { 0, 1, t }, new[] { 0, -1, -t }, new[] { 0, 1, -t },
				new[] { t, 0, -1 }, new[] { t, 0, 1 }, new[] { -t, 0, -1 }, new[] { -t, 0, 1 }
			};
			// Corners are made unit length first, so every midpoint below is taken between unit
			// vectors.
			for (var i = 0; i < points.Count; i++) points[i] = Normalize(points[i]);
			var faces = new List<int[]> {
				new[] { 0, 11, 5 }, new[] { 0, 5, 1 }, new[] { 0, 1, 7 }, new[] { 0, 7, 10 }, new[] { 0, 10, 11 },
				new[] { 1, 5, 9 }, new[] { 5, 11, 4 }, new[] { 11, 10, 2 }, new[] { 10, 7, 6 }, new[] { 7, 1, 8 },
				new[] { 3, 9, 4 }, new[] { 3, 4, 2 }, new[] { 3, 2, 6 }, new[] { 3, 6, 8 }, new[] { 3, 8, 9 },
				new[] { 4, 9, 5 }, new[] { 2, 4, 11 }, new[] { 6, 2, 10 }, new[] { 8, 6, 7 }, new[] { 9, 8, 1 }
			};
			for (var level = 0; level < subdivisions; level++) {
				// Shared edges get one midpoint, keyed by their two corners.
				var midpoints = new Dictionary<long, int>();
				Func<int, int, int> midpoint = (a, b) => {
					// The smaller index goes in the high 32 bits, so both directions of an edge
					// share one key: (5, 1) and (1, 5) both give (1 << 32) | 5.
					var key = a < b ? ((long)a << 32) | (uint)b : ((long)b << 32) | (uint)a;
					int index;
					if (midpoints.TryGetValue(key, out index)) return index;
					var pa = points[a];
					var pb = points[b];
					// The average of two unit vectors lies inside the sphere, so it is normalized
					// back onto it.
					points.Add(Normalize(new[] { (pa[0] + pb[0]) / 2, (pa[1] + pb[1]) / 2, (pa[2] + pb[2]) / 2 }));
					index = points.Count - 1;
					midpoints.Add(key, index);
					return index;
				};
				// Each face becomes exactly four, e.g. 20 faces become 80 after one pass.
				var next = new List<int[]>(faces.Count * 4);
				foreach (var f in faces) {
					var ab = midpoint(f[0], f[1]);
					var bc = midpoint(f[1], f[2]);
					var ca = midpoint(f[2], f[0]);
					next.Add(new[] { f[0], ab, ca });
					next.Add(new[] { f[1], bc, ab });
					next.Add(new[] { f[2], ca, bc });
					// The middle triangle joins the three new midpoints; one pass takes 12 points
					// to 42, since the 30 edges each add one.
					next.Add(new[] { ab, bc, ca });
				}
				faces = next;
			}
			var result = new List<Vector3F>(points.Count);
			foreach (var p in points) result.Add(new Vector3F((float)p[0], (float)p[1], (float)p[2]));
			return result;
		}

		private static double[] Normalize(double[] v) {
			var length = Math.Sqrt(v[0] * v[0] + v[1] * v[1] + v[2] * v[2]);
			return new[] { v[0] / length, v[1] / length, v[2] / length };
		}
	}
}
