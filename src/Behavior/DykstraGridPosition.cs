using System;
using Plukit.Base;

namespace Dornenor.Behavior
{
    /// <summary>
    /// A cell of a DykstraGrid: the lower corner tile of the 2x2 column a villager stands in, at
    /// the height of its feet (the same corner a PathWalkTarget names).
    /// </summary>
    public struct DykstraGridPosition : IEquatable<DykstraGridPosition>
    {
        public readonly int X;
        public readonly int Y;
        public readonly int Z;

        public DykstraGridPosition(Vector3I position)
        {
            X = position.X;
            Y = position.Y;
            Z = position.Z;
        }

        public Vector3I ToVector3I()
        {
            return new Vector3I(X, Y, Z);
        }

        public bool Equals(DykstraGridPosition other)
        {
            return X == other.X && Y == other.Y && Z == other.Z;
        }

        public override bool Equals(object obj)
        {
            return obj is DykstraGridPosition && Equals((DykstraGridPosition)obj);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                return (X * 73856093) ^ (Y * 19349663) ^ (Z * 83492791);
            }
        }

        public static bool operator ==(DykstraGridPosition a, DykstraGridPosition b)
        {
            return a.Equals(b);
        }

        public static bool operator !=(DykstraGridPosition a, DykstraGridPosition b)
        {
            return !a.Equals(b);
        }

        public override string ToString()
        {
            return "(" + X + ", " + Y + ", " + Z + ")";
        }
    }
}
