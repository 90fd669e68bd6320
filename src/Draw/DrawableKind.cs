namespace Dornenor.Draw {
    /// <summary>
    /// The VLQ tag each drawable writes before its body, so ReadFromStream knows which reader
    /// follows. The values are part of the cache and resource formats and must not change.
    /// </summary>
    public enum DrawableKind {
        Vertex = 0,
        Texture = 1,
        Shader = 2,
        Matrix = 3,
        Cube = 4,
        Drawables = 5,
        Sphere = 7,
        TextureVertex = 8,
        CompactVertex = 9,

        /// <summary>
        /// The empty vertex drawable written for a missing element: a Vertex tag with no
        /// vertices.
        /// </summary>
        DrawableReferenceEmpty = Vertex,
        CompactVertexDrawable = CompactVertex
    }
}
