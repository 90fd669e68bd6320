/*
 * Creates a write-only vertex buffer for the given declaration and vertex count.
 */
using Microsoft.Xna.Framework.Graphics;

namespace Dornenor.Rendering
{
    internal class LongLivedVertexBufferBuilder
    {
        public static VertexBuffer Create(GraphicsDevice graphicsDevice, VertexDeclaration vertexDeclaration,
            uint vertexCount)
        {
			// The unchecked cast turns a count above int.MaxValue into a negative number.
			var vb = new VertexBuffer(graphicsDevice, vertexDeclaration, (int)vertexCount, BufferUsage.WriteOnly);
            return vb;
        }
    }
}
