/*
 * Single-precision twin of CollisionBoxD: an axis-aligned box with float Min and Max corners and
 * the same build, move, scale, rotate, merge and compare operations. Its TryMerge computes the
 * overlap inline instead of calling TryIntersect, and Volume multiplies in float before widening
 * to double.
 */
using System.Runtime;
using System.Runtime.CompilerServices;
using Plukit.Base;
using JetBrains.Annotations;
using static System.Math;

namespace Dornenor.Tiles
{
    public struct CollisionBoxF : System.IEquatable<CollisionBoxF>
    {
        public Vector3F Min;
        public Vector3F Max;

        public bool Equals(CollisionBoxF other)
        {
            return Min == other.Min &&
                Max == other.Max;
        }

        public static CollisionBoxF Zero = new CollisionBoxF();
        public static CollisionBoxF[] Empty = new CollisionBoxF[] { };


        public static CollisionBoxF BoundingBox(CollisionBoxF[] collisionBoxes)
        {
            // Throws on an empty array. The first box seeds the result, and each further box can
            // only lower Min and raise Max per axis.
            if (collisionBoxes.Length == 0)
                throw new System.Exception("Tried to make a bounding box of size 0. A model file might be empty.");

            var c = collisionBoxes[0];
            for (int i = 1; i < collisionBoxes.Length; i += 1)
            {
                c.Min = Vector3F.Min(c.Min, collisionBoxes[i].Min);
                c.Max = Vector3F.Max(c.Max, collisionBoxes[i].Max);
            }

            return c;
        }

        public void Scale(float scale)
        {
            // Both corners scale about the origin; with a negative factor Min ends above Max and
            // stays there.
            Min *= scale;
            Max *= scale;
        }

        public void Translate(Vector3F amount)
        {
            Min += amount;
            Max += amount;
        }

        public static void Scale(CollisionBoxF[] boxes, float scale)
        {
            for (int i = 0; i < boxes.Length; i++)
            {
                boxes[i].Scale(scale);
            }
        }

        public static void Translate(CollisionBoxF[] boxes, Vector3F amount)
        {
            for (int i = 0; i < boxes.Length; i += 1)
            {
                boxes[i].Min += amount;
                boxes[i].Max += amount;
            }
        }

        public static void Rotate(CollisionBoxF[] boxes, uint rotation)
        {
            for (int i = 0; i < boxes.Length; i += 1)
            {
                Rotate(ref boxes[i], rotation);
            }
        }

        public static void Rotate(ref CollisionBoxF box, uint rotation)
        {
            // Rotation 0 to 3 turns the box by quarter turns around Y, leaving Y as is; larger
            // values throw.
            switch (rotation)
            {
                case 0:
                    break;
                case 1:
                    box.Min = new Vector3F(box.Min.Z, box.Min.Y, -box.Min.X);
                    box.Max = new Vector3F(box.Max.Z, box.Max.Y, -box.Max.X);
                    break;
                case 2:
                    box.Min = new Vector3F(-box.Min.X, box.Min.Y, -box.Min.Z);
                    box.Max = new Vector3F(-box.Max.X, box.Max.Y, -box.Max.Z);
                    break;
                case 3:
                    // (x, y, z) becomes (-z, y, x): Min (1,0,2) and Max (3,1,4) become (-2,0,1)
                    // and (-4,1,3).
                    box.Min = new Vector3F(-box.Min.Z, box.Min.Y, box.Min.X);
                    box.Max = new Vector3F(-box.Max.Z, box.Max.Y, box.Max.X);
                    break;
                default:
                    throw new System.ArgumentOutOfRangeException("rotation " + rotation);
            }

            // Taking per-axis min and max turns that example into Min (-4,0,1), Max (-2,1,3),
            // restoring Min <= Max on every axis.
            var newMin = Vector3F.Min(box.Min, box.Max);
            var newMax = Vector3F.Max(box.Max, box.Min);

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
        public static CollisionBoxF operator +(CollisionBoxF left, Vector3F right)
        {
            return new CollisionBoxF { Min = left.Min + right, Max = left.Max + right };
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [TargetedPatchingOptOut("")]
        public static CollisionBoxF operator /(CollisionBoxF left, float right)
        {
            return new CollisionBoxF { Min = left.Min / right, Max = left.Max / right };
        }

        public bool TryMerge(CollisionBoxF other, out CollisionBoxF merge)
        {
            // The bounding box of both boxes is written to merge whatever the result.
            merge.Min = Vector3F.Min(Min, other.Min);
            merge.Max = Vector3F.Max(Max, other.Max);

            // Counts the overlap volume as zero if any extent is zero or negative.
            var overlap = new CollisionBoxF { Min = Vector3F.Max(Min, other.Min), Max = Vector3F.Min(Max, other.Max) };
            // Same test as TryIntersect: any extent at or below zero counts as no overlap.
            var mergedVolume = ((overlap.Max.X > overlap.Min.X) && (overlap.Max.Y > overlap.Min.Y) && (overlap.Max.Z > overlap.Min.Z)) ? overlap.Volume() : 0d;

            // True only when vol(a) + vol(b) - vol(overlap) equals the merged volume within 0.001.
            // Two unit cubes sharing the face x = 1 give 2 = 2. Two 2x1x1 boxes at x 0..2 and 1..3
            // give 2 + 2 - 1 = 3, and the merged box 0..3 also has volume 3, so the result is true
            // as well.
            return Abs(Volume() + other.Volume() - mergedVolume - merge.Volume()) < 0.001;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [Pure][TargetedPatchingOptOut("")]
        public double Volume()
        {
            // The extents are multiplied in float, so the result has float precision even though
            // the return type is double.
            return (Max.X - Min.X) * (Max.Y - Min.Y) * (Max.Z - Min.Z);
        }

        public bool TryIntersect(CollisionBoxF other, out CollisionBoxF overlap)
        {
            overlap.Min = Vector3F.Max(Min, other.Min);
            overlap.Max = Vector3F.Min(Max, other.Max);

            // Face, edge or corner contact yields false, with overlap zeroed.
            if ((overlap.Max.X <= overlap.Min.X) || (overlap.Max.Y <= overlap.Min.Y) || (overlap.Max.Z <= overlap.Min.Z))
            {
                overlap = new CollisionBoxF();
                return false;
            }

            return true;
        }

        public override bool Equals(object obj)
        {
            // Unboxes obj, so obj must hold a CollisionBoxF.
            return Equals((CollisionBoxF)obj);
        }

        public override int GetHashCode()
        {
            // Computes (Min hash * 13) ^ Max hash, since * binds tighter than ^; equal boxes hash
            // equally.
            return Min.GetHashCode() * 13 ^ Max.GetHashCode();
        }

        public static bool operator ==(CollisionBoxF a, CollisionBoxF b)
        {
            return a.Min == b.Min && a.Max == b.Max;
        }

        public static bool operator !=(CollisionBoxF a, CollisionBoxF b)
        {
            return !(a == b);
        }

        public CollisionBoxF Combine(CollisionBoxF other)
        {
            var box = new CollisionBoxF();

            // A point box, with Min equal to Max on all three axes, is skipped and the other box
            // returned, so Zero acts as an identity. Boxes flat on fewer axes are combined
            // normally.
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
