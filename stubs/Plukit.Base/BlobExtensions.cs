// Stands in for Plukit.Base's BlobExtensions (the maker's base library, outside this repository):
// vectors kept in a blob as its "x", "y", "z" entries. Written from the callers in src/.
namespace Plukit.Base {
	/// <summary>
	/// A vector is kept in a blob of its own as "x", "y" (and "z") entries: whole-number vectors as
	/// longs, the others as doubles. A missing component reads as 0.
	/// </summary>
	public static class BlobExtensions {
		public static Vector2I GetVector2I(this Blob blob) {
			return new Vector2I((int)blob.GetLong("x", 0L), (int)blob.GetLong("y", 0L));
		}

		public static void SetVector2I(this Blob blob, Vector2I value) {
			blob.SetLong("x", value.X);
			blob.SetLong("y", value.Y);
		}

		public static Vector2F GetVector2F(this Blob blob) {
			return new Vector2F((float)blob.GetDouble("x", 0.0), (float)blob.GetDouble("y", 0.0));
		}

		public static void SetVector2F(this Blob blob, Vector2F value) {
			blob.SetDouble("x", value.X);
			blob.SetDouble("y", value.Y);
		}

		public static Vector3I GetVector3I(this Blob blob) {
			return new Vector3I((int)blob.GetLong("x", 0L), (int)blob.GetLong("y", 0L), (int)blob.GetLong("z", 0L));
		}

		public static void SetVector3I(this Blob blob, Vector3I value) {
			blob.SetLong("x", value.X);
			blob.SetLong("y", value.Y);
			blob.SetLong("z", value.Z);
		}

		public static Vector3F GetVector3F(this Blob blob) {
			return new Vector3F((float)blob.GetDouble("x", 0.0), (float)blob.GetDouble("y", 0.0), (float)blob.GetDouble("z", 0.0));
		}

		public static void SetVector3F(this Blob blob, Vector3F value) {
			blob.SetDouble("x", value.X);
			blob.SetDouble("y", value.Y);
			blob.SetDouble("z", value.Z);
		}

		public static Vector3D GetVector3D(this Blob blob) {
			return new Vector3D(blob.GetDouble("x", 0.0), blob.GetDouble("y", 0.0), blob.GetDouble("z", 0.0));
		}

		public static void SetVector3D(this Blob blob, Vector3D value) {
			blob.SetDouble("x", value.X);
			blob.SetDouble("y", value.Y);
			blob.SetDouble("z", value.Z);
		}
	}
}
