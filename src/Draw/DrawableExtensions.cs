namespace Dornenor.Draw {
	public static class DrawableExtensions {
		/// <summary>
		/// The drawable's vertices as full voxel vertices in a fresh array: compact drawables
		/// give theirs with their own lighting, anything else is baked through a vertex builder
		/// first.
		/// </summary>
		public static VoxelVertex[] CompileToVoxelVertexArray(this Drawable drawable) {
			var compact = drawable as CompactVertexDrawable;
			if (compact != null)
				return compact.CompileToVoxelVertexArray();
			var vertexDrawable = VertexDrawable.ToVertexDrawable(drawable);
			var result = new VoxelVertex[vertexDrawable.VerticesCount];
			for (var i = 0; i < result.Length; i++)
				result[i] = vertexDrawable.Vertices[vertexDrawable.VerticesOffset + i];
			if (!ReferenceEquals(vertexDrawable, drawable))
				VertexDrawable.Release(ref vertexDrawable);
			return result;
		}
	}
}
