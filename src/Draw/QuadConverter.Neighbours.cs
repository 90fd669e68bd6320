using System.Collections.Generic;
using Plukit.Base;

namespace Dornenor.Draw {

	public unsafe sealed partial class QuadConverter {

		/// <summary>
		/// Like ConvertToQuads, then links each quad to the neighbour it can merge with: Un is the
		/// quad just before it along Du (its B and C are this quad's A and D), Vn the quad just
		/// before it along Dv (its D and C are this quad's A and B), both on the same face and
		/// with colours running on within colorMargin. -1 where there is none.
		/// </summary>
		public static void ConvertToQuadsDeterminNeighbours(VertexDrawable input, float colorMargin, Quad[] quads) {
			ConvertToQuads(input, quads);
			DetermineNeighbours(quads, input.VerticesCount / 4, colorMargin);
		}

		public static void ConvertToQuadsDeterminNeighbours(CompactVertexDrawable input, float colorMargin, Quad[] quads) {
			ConvertToQuads(input, quads);
			DetermineNeighbours(quads, input.VerticesCount / 4, colorMargin);
		}

		/// <summary>
		/// Positions are bytes, so a face and two corners pack into one key.
		/// </summary>
		private static long EdgeKey(Axis face, Vector3I a, Vector3I b) {
			long key = (long)face;
			key = (key << 8) | (long)(a.X & 0xFF);
			key = (key << 8) | (long)(a.Y & 0xFF);
			key = (key << 8) | (long)(a.Z & 0xFF);
			key = (key << 8) | (long)(b.X & 0xFF);
			key = (key << 8) | (long)(b.Y & 0xFF);
			key = (key << 8) | (long)(b.Z & 0xFF);
			return key;
		}

		private static void DetermineNeighbours(Quad[] quads, int quadCount, float colorMargin) {
			// Each quad is found by the edge it offers to the quad after it: B-C along Du and
			// D-C along Dv. The first of duplicated quads wins.
			var byUEdge = new Dictionary<long, int>(quadCount);
			var byVEdge = new Dictionary<long, int>(quadCount);
			for (var i = 0; i < quadCount; i++) {
				var uKey = EdgeKey(quads[i].Face, quads[i].B.Position, quads[i].C.Position);
				if (!byUEdge.ContainsKey(uKey)) {
					byUEdge.Add(uKey, i);
				}
				var vKey = EdgeKey(quads[i].Face, quads[i].D.Position, quads[i].C.Position);
				if (!byVEdge.ContainsKey(vKey)) {
					byVEdge.Add(vKey, i);
				}
			}

			for (var i = 0; i < quadCount; i++) {
				var quad = quads[i];
				quad.Un = -1;
				quad.Vn = -1;

				int n;
				if (byUEdge.TryGetValue(EdgeKey(quad.Face, quad.A.Position, quad.D.Position), out n) && n != i) {
					var other = quads[n];
					if (other.Du == quad.Du && other.Dv == quad.Dv &&
					    Quad.NeighbourCornerSequenceMatch(quad.B, quad.A, other.B, other.A, colorMargin) &&
					    Quad.NeighbourCornerSequenceMatch(quad.C, quad.D, other.C, other.D, colorMargin)) {
						quad.Un = n;
					}
				}
				if (byVEdge.TryGetValue(EdgeKey(quad.Face, quad.A.Position, quad.B.Position), out n) && n != i) {
					var other = quads[n];
					if (other.Du == quad.Du && other.Dv == quad.Dv &&
					    Quad.NeighbourCornerSequenceMatch(quad.D, quad.A, other.D, other.A, colorMargin) &&
					    Quad.NeighbourCornerSequenceMatch(quad.C, quad.B, other.C, other.B, colorMargin)) {
						quad.Vn = n;
					}
				}
				quads[i] = quad;
			}
		}
	}
}
