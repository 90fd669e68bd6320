/*
 * Compares values by reference identity and hashes with the runtime identity hash, ignoring any
 * Equals or GetHashCode overrides.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace Dornenor.Collections
{
    internal class IdentityComparer<T> : IEqualityComparer<T>
    {
        public bool Equals(T x, T y)
        {
            return ReferenceEquals(x, y);
        }

        public int GetHashCode(T obj)
        {
            return RuntimeHelpers.GetHashCode(obj);
        }
    }
}
