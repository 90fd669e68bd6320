/*
 * A mutable two-field value with public fields. Equality compares both fields with the default
 * comparers, and the hash is the first hash times 13 XOR the second: for Pair(1, 2) with int
 * hashes that is 13 ^ 2 = 15. ToString writes a null field as empty, so Pair("a", null) prints as
 * [a, ].
 */
using System.Collections.Generic;
using System.Text;

namespace Dornenor.Collections
{
    public struct Pair<TA, TB> : System.IEquatable<Pair<TA, TB>>
    {
        public TA A;
        public TB B;

        public Pair(TA a, TB b)
        {
            A = a;
            B = b;
        }

        public bool Equals(Pair<TA, TB> other)
        {
            return
                EqualityComparer<TA>.Default.Equals(A, other.A) &&
                EqualityComparer<TB>.Default.Equals(B, other.B);
        }

        public override bool Equals(object obj)
        {
            return obj is Pair<TA, TB> && Equals((Pair<TA, TB>)obj);
        }

        public override int GetHashCode()
        {
            return
                EqualityComparer<TA>.Default.GetHashCode(A) * 13 ^ EqualityComparer<TB>.Default.GetHashCode(B);
        }

        public override string ToString()
        {
            var sb = new StringBuilder(16);

            sb.Append('[');
            if (A != null) sb.Append(A);
            sb.Append(", ");
            if (B != null) sb.Append(B);
            sb.Append(']');

            return sb.ToString();
        }
    }
}
