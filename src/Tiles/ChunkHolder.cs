/*
 * Wraps a Chunk reference in a struct whose equality members all compare by reference identity,
 * while the hash comes from the chunk itself.
 */
using System;
using System.Runtime;
using System.Runtime.CompilerServices;

namespace Dornenor.Tiles
{
    public struct ChunkHolder
        : IEquatable<ChunkHolder>
    {
        public Chunk V;

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [TargetedPatchingOptOut("")]
        public ChunkHolder(Chunk v)
        {
            V = v;
        }

        public bool Equals(ChunkHolder other) { return object.ReferenceEquals(V, other.V); }
        public override bool Equals(object obj) { return object.ReferenceEquals(V, ((ChunkHolder)obj).V); }
        /// <summary>
        /// V must be non-null here because the hash is taken from the chunk; the equality members
        /// accept null.
        /// </summary>
        public override int GetHashCode() { return V.GetHashCode(); }

        public static bool operator ==(ChunkHolder a, ChunkHolder b) { return object.ReferenceEquals(a.V, b.V); }
        public static bool operator !=(ChunkHolder a, ChunkHolder b) { return !(a == b); }
    }
}
