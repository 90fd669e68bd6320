/*
 * Holds three values of independent types as one mutable value type. Equality compares each field
 * with that type's default equality comparer.
 */
using System.Collections.Generic;
using System.Text;

namespace Dornenor.Collections
{
    public struct Triplet<TA, TB, TC> : System.IEquatable<Triplet<TA, TB, TC>>
    {
        public TA A;
        public TB B;
        public TC C;

        public Triplet(TA a, TB b, TC c)
        {
            A = a;
            B = b;
            C = c;
        }

        public bool Equals(Triplet<TA, TB, TC> other)
        {
            return
                EqualityComparer<TA>.Default.Equals(A, other.A) &&
                EqualityComparer<TB>.Default.Equals(B, other.B) &&
                EqualityComparer<TC>.Default.Equals(C, other.C);
        }

        public override bool Equals(object obj)
        {
            // The type test rejects null and any boxed value of another type before the unboxing
            // cast.
            if (!(obj is Triplet<TA, TB, TC>)) return false;
            var other = (Triplet<TA, TB, TC>)obj;
            return
                EqualityComparer<TA>.Default.Equals(A, other.A) &&
                EqualityComparer<TB>.Default.Equals(B, other.B) &&
                EqualityComparer<TC>.Default.Equals(C, other.C);
        }

        public override int GetHashCode()
        {
            // By C# precedence this evaluates as (A*13) XOR (B + A*2873), so only A and B feed the
            // hash, and equal triplets still get equal hashes.
            return
                A.GetHashCode() * 13 ^ B.GetHashCode() + A.GetHashCode() * 2873;
        }

        public override string ToString()
        {
            var sb = new StringBuilder(16);

            sb.Append('[');

            // Null fields print as nothing, so a triplet of 1, null and 3 renders as "[1, , 3]".
            if (A != null) sb.Append(A);
            sb.Append(", ");
            if (B != null) sb.Append(B);
            sb.Append(", ");
            if (C != null) sb.Append(C);

            sb.Append(']');

            return sb.ToString();
        }
    }
}
