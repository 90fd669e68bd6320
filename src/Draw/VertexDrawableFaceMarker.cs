using Plukit.Base;

namespace Dornenor.Draw {
	/// <summary>
	/// Writes into the colour alpha of every vertex the face its quad shows, taken from the
	/// quad's corners: seen from outside the normal is (v3 - v0) x (v1 - v0), the winding that
	/// QuadConverter.EncodeFaceAsAlpha and the Quad constructors check against. Degenerate quads
	/// keep what they had.
	/// </summary>
	public static class VertexDrawableFaceMarker {

		public static void MarkFaces(VertexDrawable drawable) {
			var end = drawable.VerticesOffset + drawable.VerticesCount - drawable.VerticesCount % 4;
			for (var i = drawable.VerticesOffset; i < end; i += 4) {
				byte face;
				if (!FaceOf(drawable.Vertices[i].Position.PackedValue, drawable.Vertices[i + 1].Position.PackedValue, drawable.Vertices[i + 3].Position.PackedValue, out face)) {
					continue;
				}
				drawable.Vertices[i].Color.A = face;
				drawable.Vertices[i + 1].Color.A = face;
				drawable.Vertices[i + 2].Color.A = face;
				drawable.Vertices[i + 3].Color.A = face;
			}
		}

		public static void MarkFaces(CompactVertexDrawable drawable) {
			var end = drawable.VerticesOffset + drawable.VerticesCount - drawable.VerticesCount % 4;
			for (var i = drawable.VerticesOffset; i < end; i += 4) {
				byte face;
				if (!FaceOf(drawable.Vertices[i].Position.PackedValue, drawable.Vertices[i + 1].Position.PackedValue, drawable.Vertices[i + 3].Position.PackedValue, out face)) {
					continue;
				}
				drawable.Vertices[i].Color.A = face;
				drawable.Vertices[i + 1].Color.A = face;
				drawable.Vertices[i + 2].Color.A = face;
				drawable.Vertices[i + 3].Color.A = face;
			}
		}

		private static Vector3I Unpack(uint packed) {
			return new Vector3I((int)(packed & 0xFF), (int)((packed >> 8) & 0xFF), (int)((packed >> 16) & 0xFF));
		}

		internal static bool FaceOf(uint v0, uint v1, uint v3, out byte face) {
			var p0 = Unpack(v0);
			var u = Unpack(v1) - p0;
			var v = Unpack(v3) - p0;
			// v x u
			var n = new Vector3I(v.Y * u.Z - v.Z * u.Y, v.Z * u.X - v.X * u.Z, v.X * u.Y - v.Y * u.X);
			var axis = n.MajorFacingDirection();
			if (axis == Axis.None) {
				face = 0;
				return false;
			}
			face = QuadConverter.EncodeFaceAsAlpha(axis);
			return true;
		}
	}
}
