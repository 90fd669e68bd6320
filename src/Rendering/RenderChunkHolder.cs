/*
 * Wraps a RenderChunk so that equality and hashing go through the chunk's own == operator and
 * GetHashCode.
 */
using System;

namespace Dornenor.Rendering
{
    public struct RenderChunkHolder : IEquatable<RenderChunkHolder>
    {
        public RenderChunk V;

        public RenderChunkHolder(RenderChunk v)
        {
            V = v;
        }

        public bool Equals(RenderChunkHolder other)
        {
            return V == other.V;
        }

        public override bool Equals(object obj)
        {
            // Casting means that comparing with an object that is not a RenderChunkHolder throws
            // instead of returning false.
            return ((RenderChunkHolder)obj).V == V;
        }

        public static bool operator ==(RenderChunkHolder a, RenderChunkHolder b)
        {
            return a.V == b.V;
        }

        public static bool operator !=(RenderChunkHolder a, RenderChunkHolder b)
        {
            return !(a == b);
        }

        public override int GetHashCode()
        {
            return V.GetHashCode();
        }
    }
}
