/*
 * Adapts a two-argument delegate to IComparer<T>, so a lambda can be used wherever a comparer
 * object is required.
 */
using System;
using System.Collections.Generic;

namespace Dornenor.Rendering
{
    public sealed class ComparerFunc<T> : IComparer<T>
    {
        private readonly Func<T, T, int> _comparer;

        public ComparerFunc(Func<T, T, int> comparer)
        {
            _comparer = comparer;
        }

        public int Compare(T x, T y)
        {
            return _comparer(x, y);
        }
    }
}
