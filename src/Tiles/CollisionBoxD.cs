/*
 * Represents an axis-aligned box by double-precision Min and Max corners, with helpers to build,
 * move, scale, rotate, combine and compare boxes, singly or across arrays. Rotate restores Min
 * below Max after each quarter turn, while Scale and Translate move both corners without
 * reordering them. TryIntersect measures overlap, and TryMerge uses volumes to decide whether two
 * boxes join into one exact box.
 */
using System.Runtime;
using System.Runtime.CompilerServices;
using Plukit.Base;
using JetBrains.Annotations;
using static System.Math;

namespace Dornenor.Tiles
{
    public struct CollisionBoxD : System.IEquatable<CollisionBoxD>
    {
        public Vector3D Min;
        public Vector3D Max;

        public bool Equals(CollisionBoxD other)
        {
            return Min == other.Min &&
                Max == other.Max;
        }

        public static CollisionBoxD Zero = new CollisionBoxD();
        public static CollisionBoxD[] Empty = new CollisionBoxD[] { };


        public static CollisionBoxD BoundingBox(CollisionBoxD[] collisionBoxes)
        {
            // An empty array throws instead of yielding a zero box; otherwise the result starts
            // from the first box and widens per axis.
            if (collisionBoxes.Length == 0)
                throw new System.Exception("Tried to make a bounding box of size 0. A model file might be empty.");

            var c = collisionBoxes[0];
            for (int i = 1; i < collisionBoxes.Length; i += 1)
            {
                c.Min = Vector3D.Min(c.Min, collisionBoxes[i].Min);
                c.Max = Vector3D.Max(c.Max, collisionBoxes[i].Max);
            }

            return c;
        }

        public void Scale(float scale)
        {
            // Scales about the origin; a negative factor leaves Min above Max, since nothing
            // reorders the corners here.
            Min *= scale;
            Max *= scale;
        }

        public void Translate(Vector3D amount)
        {
            Min += amount;
            Max += amount;
        }

        public static void Scale(CollisionBoxD[] boxes, float scale)
        {
            for (int i = 0; i < boxes.Length; i++)
            {
                boxes[i].Scale(scale);
            }
        }

        public static void Translate(CollisionBoxD[] boxes, Vector3D amount)
        {
            for (int i = 0; i < boxes.Length; i += 1)
            {
                boxes[i].Min += amount;
                boxes[i].Max += amount;
            }
        }

        public static void Rotate(CollisionBoxD[] boxes, uint rotation)
        {
            for (int i = 0; i < boxes.Length; i += 1)
            {
                Rotate(ref boxes[i], rotation);
            }
        }

        public static void Rotate(ref CollisionBoxD box, uint rotation)
        {
            // Values 0 to 3 select quarter turns about the Y axis, which is never changed; any
            // other value throws.
            switch (rotation)
            {
                case 0:
                    break;
                case 1:
                    // (x, y, z) becomes (z, y, -x). Min (1,0,2) and Max (3,1,4) become (2,0,-1)
                    // and (4,1,-3), so the corners must be reordered below.
                    box.Min = new Vector3D(box.Min.Z, box.Min.Y, -box.Min.X);
                    box.Max = new Vector3D(box.Max.Z, box.Max.Y, -box.Max.X);
                    break;
                case 2:
                    box.Min = new Vector3D(-box.Min.X, box.Min.Y, -box.Min.Z);
                    box.Max = new Vector3D(-box.Max.X, box.Max.Y, -box.Max.Z);
                    break;
                case 3:
                    box.Min = new Vector3D(-box.Min.Z, box.Min.Y, box.Min.X);
                    box.Max = new Vector3D(-box.Max.Z, box.Max.Y, box.Max.X);
                    break;
                default:
                    throw new System.ArgumentOutOfRangeException("rotation " + rotation);
            }

            // Per-axis min and max restore the ordering: the example above ends as Min (2,0,-3),
            // Max (4,1,-1).
            var newMin = Vector3D.Min(box.Min, box.Max);
            var newMax = Vector3D.Max(box.Max, box.Min);

            box.Min = newMin;
            box.Max = newMax;
        }

        public override string ToString()
        {
            return "{" + Min + "," + Max + "}";
        }

        public Shape ToShape()
        {
            return Shape.MakeBox(Min.X, Max.X, Min.Y, Max.Y, Min.Z, Max.Z);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [TargetedPatchingOptOut("")]
        public static CollisionBoxD operator +(CollisionBoxD left, Vector3D right)
        {
            return new CollisionBoxD { Min = left.Min + right, Max = left.Max + right };
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [TargetedPatchingOptOut("")]
        public static CollisionBoxD operator /(CollisionBoxD left, float right)
        {
            return new CollisionBoxD { Min = left.Min / right, Max = left.Max / right };
        }

        public bool TryMerge(CollisionBoxD other, out CollisionBoxD merge)
        {
            // merge is the bounding box of both boxes and is set even when the method returns
            // false.
            merge.Min = Vector3D.Min(Min, other.Min);
            merge.Max = Vector3D.Max(Max, other.Max);

            // Counts the overlap volume as zero if any extent of the overlap is zero or negative.
            CollisionBoxD overlap;
            var mergedVolume = TryIntersect(other, out overlap) ? overlap.Volume() : 0d;

            // The union is one exact box when both volumes minus their overlap equal the bounding
            // volume, within 0.001. Unit cubes at x 0..1 and 1..2 give 1 + 1 - 0 = 2, which equals
            // the merged box's 2. Shifting the second cube up by 1 in Y makes the merged volume 4,
            // so the result is false.
            return Abs(Volume() + other.Volume() - mergedVolume - merge.Volume()) < 0.001;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [Pure][TargetedPatchingOptOut("")]
        public double Volume()
        {
            // Zero when any extent is zero, and negative when an odd number of extents are
            // inverted.
            return (Max.X - Min.X) * (Max.Y - Min.Y) * (Max.Z - Min.Z);
        }

        public bool TryIntersect(CollisionBoxD other, out CollisionBoxD overlap)
        {
            overlap.Min = Vector3D.Max(Min, other.Min);
            overlap.Max = Vector3D.Min(Max, other.Max);

            // Boxes that only touch along a face, edge or corner count as not intersecting, and
            // overlap is reset to the zero box.
            if ((overlap.Max.X <= overlap.Min.X) || (overlap.Max.Y <= overlap.Min.Y) || (overlap.Max.Z <= overlap.Min.Z))
            {
                overlap = new CollisionBoxD();
                return false;
            }

            return true;
        }

        public override bool Equals(object obj)
        {
            // obj must be a boxed CollisionBoxD; the unboxing cast rejects anything else.
            return Equals((CollisionBoxD)obj);
        }

        public override int GetHashCode()
        {
            return Min.GetHashCode() * 13 ^ Max.GetHashCode();
        }

        public static bool operator ==(CollisionBoxD a, CollisionBoxD b)
        {
            return a.Min == b.Min && a.Max == b.Max;
        }

        public static bool operator !=(CollisionBoxD a, CollisionBoxD b)
        {
            return !(a == b);
        }

        public CollisionBoxD Combine(CollisionBoxD other)
        {
            var box = new CollisionBoxD();

            // A box whose Min equals Max is treated as empty, so combining with the zero box
            // returns the other box unchanged. A box flat on only one or two axes still takes
            // part.
            if (Min.X == Max.X && Min.Y == Max.Y && Min.Z == Max.Z) return other;
            if (other.Min.X == other.Max.X && other.Min.Y == other.Max.Y && other.Min.Z == other.Max.Z) return this;

            box.Min.X = Min.X < other.Min.X ? Min.X : other.Min.X;
            box.Min.Y = Min.Y < other.Min.Y ? Min.Y : other.Min.Y;
            box.Min.Z = Min.Z < other.Min.Z ? Min.Z : other.Min.Z;

            box.Max.X = Max.X > other.Max.X ? Max.X : other.Max.X;
            box.Max.Y = Max.Y > other.Max.Y ? Max.Y : other.Max.Y;
            box.Max.Z = Max.Z > other.Max.Z ? Max.Z : other.Max.Z;

            return box;
        }
    }
}
