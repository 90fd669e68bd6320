/*
 * Extension and helper methods used across the engine: component-wise vector arithmetic and
 * conversions, angle wrapping and interpolation, random vector sampling from a
 * DeterministicRandom, direction parsing, dirty-rectangle merging, and string cleanup for file
 * names and text. The methods keep no state and return new values instead of changing their
 * inputs. The in-sphere samplers draw cube points through NextVector3D, NextVector3F or
 * NextVector2D and discard those outside the unit ball. As a result, how many random draws one
 * call consumes depends on how many candidates were rejected.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics.PackedVector;
using Plukit.Base;
using Dornenor.AutoTiling;
using Dornenor.Rendering;
using Color = Microsoft.Xna.Framework.Color;
using Rectangle = Microsoft.Xna.Framework.Rectangle;

namespace Dornenor.Core {
    public static class CoreExtensions {
        /// <summary>
        /// Component-wise product, not a dot or cross product: (1,2,3).Mul((4,5,6)) is (4,10,18).
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [TargetedPatchingOptOut("")]
        public static Vector3F Mul(this Vector3F self, Vector3F other) {
            return new Vector3F {
                X = self.X * other.X,
                Y = self.Y * other.Y,
                Z = self.Z * other.Z,
            };
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [TargetedPatchingOptOut("")]
        public static Vector4F Mul(this Vector4F self, Vector4F other) {
            return new Vector4F {
                X = self.X * other.X,
                Y = self.Y * other.Y,
                Z = self.Z * other.Z,
                W = self.W * other.W,
            };
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [TargetedPatchingOptOut("")]
        public static Vector3F Abs(this Vector3F self) {
            return new Vector3F(Math.Abs(self.X), Math.Abs(self.Y), Math.Abs(self.Z));
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [TargetedPatchingOptOut("")]
        public static Vector3D Abs(this Vector3D self) {
            return new Vector3D(Math.Abs(self.X), Math.Abs(self.Y), Math.Abs(self.Z));
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [TargetedPatchingOptOut("")]
        public static Vector3I Abs(this Vector3I self) {
            return new Vector3I(Math.Abs(self.X), Math.Abs(self.Y), Math.Abs(self.Z));
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [TargetedPatchingOptOut("")]
        public static Vector2I Abs(this Vector2I self) {
            return new Vector2I(Math.Abs(self.X), Math.Abs(self.Y));
        }

        /// <summary>
        /// Atan2 receives X first, so the angle is measured from the +Y axis toward +X: (0,1) gives
        /// 0 and (1,0) gives π/2.
        /// </summary>
        public static float ToAngle(this Vector2F vector) {
            return (float)Math.Atan2(vector.X, vector.Y);
        }

        /// <summary>
        /// Starts from Zero, so an empty sequence sums to Zero.
        /// </summary>
        public static Vector2F Sum(this IEnumerable<Vector2F> source) {
            Vector2F result = Vector2F.Zero;
            foreach (Vector2F value in source) {
                result += value;
            }
            return result;
        }

        public static Vector3F Sum(this IEnumerable<Vector3F> source) {
            Vector3F result = Vector3F.Zero;
            foreach (Vector3F value in source) {
                result += value;
            }
            return result;
        }

        public static Vector3I Sum(this IEnumerable<Vector3I> source) {
            Vector3I result = Vector3I.Zero;
            foreach (Vector3I value in source) {
                result += value;
            }
            return result;
        }

        /// <summary>
        /// Takes the per-component minimum pairwise, so the result can mix components from
        /// different inputs: (1,9,0) and (5,2,7) contribute (1,2,0).
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [TargetedPatchingOptOut("")]
        public static Vector3F Min(Vector3F arg0, Vector3F arg1, Vector3F arg2, Vector3F arg3) {
            return Vector3F.Min(Vector3F.Min(arg0, arg1), Vector3F.Min(arg2, arg3));
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [TargetedPatchingOptOut("")]
        public static Vector3F Max(Vector3F arg0, Vector3F arg1, Vector3F arg2, Vector3F arg3) {
            return Vector3F.Max(Vector3F.Max(arg0, arg1), Vector3F.Max(arg2, arg3));
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [TargetedPatchingOptOut("")]
        public static Vector3I Min(Vector3I arg0, Vector3I arg1, Vector3I arg2, Vector3I arg3) {
            return Vector3I.Min(Vector3I.Min(arg0, arg1), Vector3I.Min(arg2, arg3));
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [TargetedPatchingOptOut("")]
        public static Vector3I Max(Vector3I arg0, Vector3I arg1, Vector3I arg2, Vector3I arg3) {
            return Vector3I.Max(Vector3I.Max(arg0, arg1), Vector3I.Max(arg2, arg3));
        }

        /// <summary>
        /// args[0] is read unconditionally, so an empty array throws IndexOutOfRangeException.
        /// </summary>
        public static Vector3I Min(Vector3I[] args) {
            Vector3I result = args[0];
            for (int i = 1; i < args.Length; i++) {
                result = Vector3I.Min(result, args[i]);
            }
            return result;
        }

        public static Vector3F ToVector3F(this Vector4F self) {
            return new Vector3F(self.X, self.Y, self.Z);
        }

        public static Vector3D ToVector3D(this Vector3F self) {
            return new Vector3D(self.X, self.Y, self.Z);
        }

        public static Vector4F ToVector4F(this Vector3F self, float w) {
            return new Vector4F(self.X, self.Y, self.Z, w);
        }

        /// <summary>
        /// Interpolates along the shorter arc. The difference b - a is reduced into (-π, π], scaled
        /// by value and added to a, and the sum is reduced again. For a = 3 and b = -3, r = -6
        /// reduces to about 0.283. Value 0.25 then gives about 3.071, moving up through π rather
        /// than down through 0. Value 1 gives 3.283, which wraps to -3.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [TargetedPatchingOptOut("")]
        public static float LerpAngles(float a, float b, float value) {
            float r = b - a;
            r = (float)Math.IEEERemainder(r, MathHelper.TwoPi);
            // IEEERemainder returns values in [-π, π]; these branches move -π to π and guard the
            // upper end, so the result range is (-π, π].
            if (r <= -MathHelper.Pi) {
                r += MathHelper.TwoPi;
            } else if (r > MathHelper.Pi) {
                r -= MathHelper.TwoPi;
            }
            float p = r * value + a;
            p = (float)Math.IEEERemainder(p, MathHelper.TwoPi);
            if (p <= -MathHelper.Pi) {
                p += MathHelper.TwoPi;
            } else if (p > MathHelper.Pi) {
                p -= MathHelper.TwoPi;
            }
            return p;
        }

        public static Vector2F WrapAngles(this Vector2F angles) {
            return new Vector2F(MathHelper.WrapAngle(angles.X), MathHelper.WrapAngle(angles.Y));
        }

        public static Vector3F WrapAngles(this Vector3F angles) {
            return new Vector3F(MathHelper.WrapAngle(angles.X), MathHelper.WrapAngle(angles.Y), MathHelper.WrapAngle(angles.Z));
        }

        /// <summary>
        /// Each axis is clamped on its own, so min and max act as the corners of an axis-aligned
        /// box.
        /// </summary>
        public static Vector3F Clamp(this Vector3F value, Vector3F min, Vector3F max) {
            return new Vector3F(Extensions.Clamp(value.X, min.X, max.X), Extensions.Clamp(value.Y, min.Y, max.Y), Extensions.Clamp(value.Z, min.Z, max.Z));
        }

        public static Vector3D Clamp(this Vector3D value, Vector3D min, Vector3D max) {
            return new Vector3D(Extensions.Clamp(value.X, min.X, max.X), Extensions.Clamp(value.Y, min.Y, max.Y), Extensions.Clamp(value.Z, min.Z, max.Z));
        }

        /// <summary>
        /// Unpacks bytes 0, 1 and 2 of PackedValue as X, Y and Z, each 0..255, and drops the W
        /// byte.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [TargetedPatchingOptOut("")]
        public static Vector3I ToVector3I(this Byte4 self) {
            return new Vector3I((int)self.PackedValue & 0xff, (int)(self.PackedValue >> 8) & 0xff, (int)(self.PackedValue >> 16) & 0xff);
        }

        /// <summary>
        /// Packs X, Y, Z and w into bytes 0 to 3. Components are expected in 0..255 because the ORs
        /// are unmasked: X = 256 would set the lowest bit of the Y byte.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [TargetedPatchingOptOut("")]
        public static Byte4 ToByte4(this Vector3I self, int w) {
            return new Byte4 { PackedValue = (uint)(self.X | self.Y << 8 | self.Z << 16 | w << 24) };
        }

        /// <summary>
        /// Returns the coordinate along the face's axis, negated for positive faces. For (2, 5,
        /// -3), NegZ gives -3 and PosZ gives 3. Values other than the six faces throw
        /// ArgumentOutOfRangeException.
        /// </summary>
        public static float DistanceAlongAxis(this Vector3F self, Axis face) {
            switch (face) {
                case Axis.NegX: {
                    return self.X;
                }
                case Axis.PosX: {
                    return -self.X;
                }
                case Axis.NegY: {
                    return self.Y;
                }
                case Axis.PosY: {
                    return -self.Y;
                }
                case Axis.NegZ: {
                    return self.Z;
                }
                case Axis.PosZ: {
                    return -self.Z;
                }
                default: {
                    throw new ArgumentOutOfRangeException("axis out of range " + face);
                }
            }
        }

        /// <summary>
        /// Halving truncates toward zero: X 10 with width 5 gives a center X of 12.
        /// </summary>
        public static System.Drawing.Point Center(this System.Drawing.Rectangle rectangle) {
            return new System.Drawing.Point(rectangle.X + (rectangle.Width / 2), rectangle.Y + (rectangle.Height / 2));
        }

        /// <summary>
        /// Each component is a draw doubled and shifted by -1, so a draw of 0.75 becomes 0.5. The
        /// three draws are consumed in X, Y, Z order.
        /// </summary>
        public static Vector3D NextVector3D(this DeterministicRandom self) {
            return new Vector3D(self.NextDouble() * 2 - 1, self.NextDouble() * 2 - 1, self.NextDouble() * 2 - 1);
        }

        /// <summary>
        /// Rejection sampling: cube points outside the unit ball, or exactly at the origin, are
        /// redrawn. In 3D about π/6, roughly 52%, of candidates are kept.
        /// </summary>
        public static Vector3D NextVector3DInSphere(this DeterministicRandom self) {
            while (true) {
                Vector3D ret = NextVector3D(self);
                double lengthSquared = ret.LengthSquared();
                if (lengthSquared > 0d && lengthSquared <= 1d) {
                    return ret;
                }
            }
        }

        /// <summary>
        /// Float counterpart of NextVector3DInSphere that draws candidates through NextVector3F.
        /// </summary>
        public static Vector3F NextVector3FInSphere(this DeterministicRandom self) {
            while (true) {
                Vector3F ret = NextVector3F(self);
                float lengthSquared = ret.LengthSquared();
                if (lengthSquared > 0d && lengthSquared <= 1d) {
                    return ret;
                }
            }
        }

        public static Vector2D NextVector2D(this DeterministicRandom self) {
            return new Vector2D(self.NextDouble() * 2 - 1, self.NextDouble() * 2 - 1);
        }

        /// <summary>
        /// In 2D the accepted fraction of square points is π/4, roughly 79%.
        /// </summary>
        public static Vector2D NextVector2DInSphere(this DeterministicRandom self) {
            while (true) {
                Vector2D ret = NextVector2D(self);
                double lengthSquared = ret.LengthSquared();
                if (lengthSquared > 0d && lengthSquared <= 1d) {
                    return ret;
                }
            }
        }

        /// <summary>
        /// Uses the same rejection as NextVector3DInSphere, excluding the zero vector so Normalized
        /// always receives a nonzero length. Accepted points are scaled to unit length, giving a
        /// direction.
        /// </summary>
        public static Vector3D NextNormalizedVector3D(this DeterministicRandom random) {
            while (true) {
                var v = new Vector3D(random.NextDouble() * 2 - 1, random.NextDouble() * 2 - 1, random.NextDouble() * 2 - 1);
                double d = v.LengthSquared();
                if (d > 1d || d == 0d) {
                    continue;
                }
                return v.Normalized();
            }
        }

        /// <summary>
        /// Matching is exact and case-sensitive; any other string, including "Up" or null, maps to
        /// Direction.None.
        /// </summary>
        public static Direction ToDirection(this string dir) {
            switch (dir) {
                case "right": return Direction.Right;
                case "left": return Direction.Left;
                case "front": return Direction.Front;
                case "back": return Direction.Back;
                case "up": return Direction.Up;
                case "down": return Direction.Down;
                default:
                    return Direction.None;
            }
        }

        /// <summary>
        /// Front maps to -Z and Back to +Z. None and any unlisted value give Zero.
        /// </summary>
        public static Vector3I ToVector(this Direction dir) {
            switch (dir) {
                case Direction.Right: return new Vector3I(1, 0, 0);
                case Direction.Left: return new Vector3I(-1, 0, 0);
                case Direction.Front: return new Vector3I(0, 0, -1);
                case Direction.Back: return new Vector3I(0, 0, 1);
                case Direction.Up: return new Vector3I(0, 1, 0);
                case Direction.Down: return new Vector3I(0, -1, 0);
                default:
                    return Vector3I.Zero;
            }
        }

        public static Vector3F NextVector3F(this DeterministicRandom self) {
            return new Vector3F((float)self.NextDouble() * 2f - 1f, (float)self.NextDouble() * 2f - 1f, (float)self.NextDouble() * 2f - 1f);
        }

        /// <summary>
        /// A rectangle with both zero width and zero height counts as no dirty region and is
        /// ignored. Otherwise the result is the bounding box of both: (0,0,10,10) with (20,5,5,5)
        /// gives (0,0,25,10).
        /// </summary>
        public static Rectangle CombineDirtyRegion(this Rectangle a, Rectangle b) {
            if (b.Width == 0 && b.Height == 0) {
                return a;
            }
            if (a.Width == 0 && a.Height == 0) {
                return b;
            }
            int minx = Math.Min(a.X, b.X);
            int miny = Math.Min(a.Y, b.Y);
            int maxx = Math.Max(a.Right, b.Right);
            int maxy = Math.Max(a.Bottom, b.Bottom);
            return new Rectangle(minx, miny, maxx - minx, maxy - miny);
        }

        /// <summary>
        /// Each character that PathFacade reports as invalid is replaced by its decimal code. So if
        /// ':' is invalid, "a:b" becomes "a58b", which can no longer be told apart from a literal
        /// "a58b".
        /// </summary>
        public static string SanitizeFileName(this string self) {
            var sb = new StringBuilder(self);
            foreach (char c in PathFacade.GetInvalidFileNameChars()) {
                sb.Replace(c.ToString(), ((int)c).ToString());
            }
            return sb.ToString();
        }

        /// <summary>
        /// Strips C0 controls, DEL and C1 controls, but keeps tab, line feed and carriage return
        /// (U+0009, U+000A, U+000D).
        /// </summary>
        public static string RemoveControlCharacters(this string str) {
            return Regex.Replace(str, @"[\u0000-\u0008\u000B\u000C\u000E-\u001F\u007F\u0080-\u009F]+", "");
        }
    }
}
