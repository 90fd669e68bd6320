// Stands in for Plukit.Base.Matrix4F (the maker's base library): a float 4x4 matrix laid out as
// the XNA Matrix (row vectors, translation in M41..M43), so it converts field by field.
// Written from the callers in src/.
using System;
using System.Globalization;

namespace Plukit.Base
{
	[Serializable]
	public struct Matrix4F : IEquatable<Matrix4F>
	{
		public float M11, M12, M13, M14;
		public float M21, M22, M23, M24;
		public float M31, M32, M33, M34;
		public float M41, M42, M43, M44;

		// A plain static field, not readonly: callers pass it by ref (ref Matrix4F.Identity) to
		// methods that only read it.
		public static Matrix4F Identity = new Matrix4F(
			1, 0, 0, 0,
			0, 1, 0, 0,
			0, 0, 1, 0,
			0, 0, 0, 1);

		public Matrix4F(
			float m11, float m12, float m13, float m14,
			float m21, float m22, float m23, float m24,
			float m31, float m32, float m33, float m34,
			float m41, float m42, float m43, float m44)
		{
			M11 = m11; M12 = m12; M13 = m13; M14 = m14;
			M21 = m21; M22 = m22; M23 = m23; M24 = m24;
			M31 = m31; M32 = m32; M33 = m33; M34 = m34;
			M41 = m41; M42 = m42; M43 = m43; M44 = m44;
		}

		public static Matrix4F CreateTranslation(Vector3F position)
		{
			return CreateTranslation(position.X, position.Y, position.Z);
		}

		public static Matrix4F CreateTranslation(float x, float y, float z)
		{
			var result = Identity;
			result.M41 = x;
			result.M42 = y;
			result.M43 = z;
			return result;
		}

		public static Matrix4F CreateScale(float scale)
		{
			return CreateScale(scale, scale, scale);
		}

		public static Matrix4F CreateScale(Vector3F scale)
		{
			return CreateScale(scale.X, scale.Y, scale.Z);
		}

		public static Matrix4F CreateScale(float x, float y, float z)
		{
			var result = Identity;
			result.M11 = x;
			result.M22 = y;
			result.M33 = z;
			return result;
		}

		public static Matrix4F CreateRotationX(float radians)
		{
			var c = (float)Math.Cos(radians);
			var s = (float)Math.Sin(radians);
			var result = Identity;
			result.M22 = c;
			result.M23 = s;
			result.M32 = -s;
			result.M33 = c;
			return result;
		}

		public static Matrix4F CreateRotationY(float radians)
		{
			var c = (float)Math.Cos(radians);
			var s = (float)Math.Sin(radians);
			var result = Identity;
			result.M11 = c;
			result.M13 = -s;
			result.M31 = s;
			result.M33 = c;
			return result;
		}

		public static Matrix4F CreateRotationZ(float radians)
		{
			var c = (float)Math.Cos(radians);
			var s = (float)Math.Sin(radians);
			var result = Identity;
			result.M11 = c;
			result.M12 = s;
			result.M21 = -s;
			result.M22 = c;
			return result;
		}

		/// <summary>Rotation about X, then about Y.</summary>
		public static Matrix4F CreateRotationXThenY(float x, float y)
		{
			return Multiply(CreateRotationX(x), CreateRotationY(y));
		}

		/// <summary>Rotation by the angle about the (unit) axis.</summary>
		public static Matrix4F CreateFromAxisAngle(Vector3F axis, float angle)
		{
			float x = axis.X, y = axis.Y, z = axis.Z;
			var s = (float)Math.Sin(angle);
			var c = (float)Math.Cos(angle);
			float xx = x * x, yy = y * y, zz = z * z, xy = x * y, xz = x * z, yz = y * z;
			var result = Identity;
			result.M11 = xx + c * (1f - xx);
			result.M12 = xy - c * xy + s * z;
			result.M13 = xz - c * xz - s * y;
			result.M21 = xy - c * xy - s * z;
			result.M22 = yy + c * (1f - yy);
			result.M23 = yz - c * yz + s * x;
			result.M31 = xz - c * xz + s * y;
			result.M32 = yz - c * yz - s * x;
			result.M33 = zz + c * (1f - zz);
			return result;
		}

		/// <summary>Translation by the offset, then the matrix: CreateTranslation(offset) * matrix.</summary>
		public static Matrix4F CreateTranslationAndMultiply(Vector3F offset, ref Matrix4F matrix)
		{
			var result = matrix;
			result.M41 = offset.X * matrix.M11 + offset.Y * matrix.M21 + offset.Z * matrix.M31 + matrix.M41;
			result.M42 = offset.X * matrix.M12 + offset.Y * matrix.M22 + offset.Z * matrix.M32 + matrix.M42;
			result.M43 = offset.X * matrix.M13 + offset.Y * matrix.M23 + offset.Z * matrix.M33 + matrix.M43;
			result.M44 = offset.X * matrix.M14 + offset.Y * matrix.M24 + offset.Z * matrix.M34 + matrix.M44;
			return result;
		}

		/// <summary>This matrix followed by a translation: this * CreateTranslation(x, y, z).</summary>
		public Matrix4F Translate(float x, float y, float z)
		{
			var result = this;
			result.M11 += M14 * x; result.M12 += M14 * y; result.M13 += M14 * z;
			result.M21 += M24 * x; result.M22 += M24 * y; result.M23 += M24 * z;
			result.M31 += M34 * x; result.M32 += M34 * y; result.M33 += M34 * z;
			result.M41 += M44 * x; result.M42 += M44 * y; result.M43 += M44 * z;
			return result;
		}

		public static Matrix4F CreateTranslation(Vector3D position)
		{
			return CreateTranslation((float)position.X, (float)position.Y, (float)position.Z);
		}

		public static Matrix4F CreateTranslationAndMultiply(Vector3D offset, ref Matrix4F matrix)
		{
			return CreateTranslationAndMultiply(new Vector3F((float)offset.X, (float)offset.Y, (float)offset.Z), ref matrix);
		}

		// The fluent operations below apply after this matrix: m.Op(...) == m * Op, so a chain
		// m.Scale(s).Rotate(a, up).Translate(t) scales first, then rotates, then moves.

		public Matrix4F Translate(Vector3F offset)
		{
			return Translate(offset.X, offset.Y, offset.Z);
		}

		public Matrix4F Translate(Vector3D offset)
		{
			return Translate((float)offset.X, (float)offset.Y, (float)offset.Z);
		}

		/// <summary>Translation by the point's X, Y and Z (W is not used).</summary>
		public Matrix4F Translate(Vector4F offset)
		{
			return Translate(offset.X, offset.Y, offset.Z);
		}

		public Matrix4F Multiply(ref Matrix4F other)
		{
			Matrix4F result;
			Multiply(ref this, ref other, out result);
			return result;
		}

		public Matrix4F Scale(float scale)
		{
			return Multiply(this, CreateScale(scale));
		}

		public Matrix4F Scale(Vector3F scale)
		{
			return Multiply(this, CreateScale(scale));
		}

		/// <summary>Mirrors X (a scale of -1 along X), applied after this matrix.</summary>
		public Matrix4F FlipX()
		{
			var result = this;
			result.M11 = -M11;
			result.M21 = -M21;
			result.M31 = -M31;
			result.M41 = -M41;
			return result;
		}

		public Matrix4F Rotate(float radians, Vector3F axis)
		{
			return Multiply(this, CreateFromAxisAngle(axis, radians));
		}

		public Matrix4F RotateUnitX(float radians)
		{
			return Multiply(this, CreateRotationX(radians));
		}

		public Matrix4F RotateUnitY(float radians)
		{
			return Multiply(this, CreateRotationY(radians));
		}

		public Matrix4F RotateUnitZ(float radians)
		{
			return Multiply(this, CreateRotationZ(radians));
		}

		/// <summary>A half turn about Y.</summary>
		public Matrix4F RotateUnitY180()
		{
			var result = this;
			result.M11 = -M11; result.M13 = -M13;
			result.M21 = -M21; result.M23 = -M23;
			result.M31 = -M31; result.M33 = -M33;
			result.M41 = -M41; result.M43 = -M43;
			return result;
		}

		/// <summary>A quarter turn about Y to the left (+90 degrees).</summary>
		public Matrix4F RotateUnitYLeft90()
		{
			return Multiply(this, CreateRotationY((float)(Math.PI / 2)));
		}

		/// <summary>The inverse matrix (cofactors over the determinant); a singular matrix gives NaNs.</summary>
		public Matrix4F Inverted()
		{
			float a = M11, b = M12, c = M13, d = M14;
			float e = M21, f = M22, g = M23, h = M24;
			float i = M31, j = M32, k = M33, l = M34;
			float m = M41, n = M42, o = M43, p = M44;
			float kp_lo = k * p - l * o, jp_ln = j * p - l * n, jo_kn = j * o - k * n;
			float ip_lm = i * p - l * m, io_km = i * o - k * m, in_jm = i * n - j * m;
			float a11 = f * kp_lo - g * jp_ln + h * jo_kn;
			float a12 = -(e * kp_lo - g * ip_lm + h * io_km);
			float a13 = e * jp_ln - f * ip_lm + h * in_jm;
			float a14 = -(e * jo_kn - f * io_km + g * in_jm);
			float det = a * a11 + b * a12 + c * a13 + d * a14;
			float inv = 1f / det;
			float gp_ho = g * p - h * o, fp_hn = f * p - h * n, fo_gn = f * o - g * n;
			float ep_hm = e * p - h * m, eo_gm = e * o - g * m, en_fm = e * n - f * m;
			float gl_hk = g * l - h * k, fl_hj = f * l - h * j, fk_gj = f * k - g * j;
			float el_hi = e * l - h * i, ek_gi = e * k - g * i, ej_fi = e * j - f * i;
			return new Matrix4F(
				a11 * inv,
				-(b * kp_lo - c * jp_ln + d * jo_kn) * inv,
				(b * gp_ho - c * fp_hn + d * fo_gn) * inv,
				-(b * gl_hk - c * fl_hj + d * fk_gj) * inv,
				a12 * inv,
				(a * kp_lo - c * ip_lm + d * io_km) * inv,
				-(a * gp_ho - c * ep_hm + d * eo_gm) * inv,
				(a * gl_hk - c * el_hi + d * ek_gi) * inv,
				a13 * inv,
				-(a * jp_ln - b * ip_lm + d * in_jm) * inv,
				(a * fp_hn - b * ep_hm + d * en_fm) * inv,
				-(a * fl_hj - b * el_hi + d * ej_fi) * inv,
				a14 * inv,
				(a * jo_kn - b * io_km + c * in_jm) * inv,
				-(a * fo_gn - b * eo_gm + c * en_fm) * inv,
				(a * fk_gj - b * ek_gi + c * ej_fi) * inv);
		}

		/// <summary>The vector transformed by this matrix (row vector times matrix).</summary>
		public Vector4F Apply(Vector4F vector)
		{
			return Vector4F.Transform(vector, ref this);
		}

		/// <summary>a then b: the product a * b.</summary>
		public static Matrix4F Multiply(Matrix4F a, Matrix4F b)
		{
			Matrix4F result;
			Multiply(ref a, ref b, out result);
			return result;
		}

		public static void Multiply(ref Matrix4F a, ref Matrix4F b, out Matrix4F result)
		{
			result = new Matrix4F(
				a.M11 * b.M11 + a.M12 * b.M21 + a.M13 * b.M31 + a.M14 * b.M41,
				a.M11 * b.M12 + a.M12 * b.M22 + a.M13 * b.M32 + a.M14 * b.M42,
				a.M11 * b.M13 + a.M12 * b.M23 + a.M13 * b.M33 + a.M14 * b.M43,
				a.M11 * b.M14 + a.M12 * b.M24 + a.M13 * b.M34 + a.M14 * b.M44,
				a.M21 * b.M11 + a.M22 * b.M21 + a.M23 * b.M31 + a.M24 * b.M41,
				a.M21 * b.M12 + a.M22 * b.M22 + a.M23 * b.M32 + a.M24 * b.M42,
				a.M21 * b.M13 + a.M22 * b.M23 + a.M23 * b.M33 + a.M24 * b.M43,
				a.M21 * b.M14 + a.M22 * b.M24 + a.M23 * b.M34 + a.M24 * b.M44,
				a.M31 * b.M11 + a.M32 * b.M21 + a.M33 * b.M31 + a.M34 * b.M41,
				a.M31 * b.M12 + a.M32 * b.M22 + a.M33 * b.M32 + a.M34 * b.M42,
				a.M31 * b.M13 + a.M32 * b.M23 + a.M33 * b.M33 + a.M34 * b.M43,
				a.M31 * b.M14 + a.M32 * b.M24 + a.M33 * b.M34 + a.M34 * b.M44,
				a.M41 * b.M11 + a.M42 * b.M21 + a.M43 * b.M31 + a.M44 * b.M41,
				a.M41 * b.M12 + a.M42 * b.M22 + a.M43 * b.M32 + a.M44 * b.M42,
				a.M41 * b.M13 + a.M42 * b.M23 + a.M43 * b.M33 + a.M44 * b.M43,
				a.M41 * b.M14 + a.M42 * b.M24 + a.M43 * b.M34 + a.M44 * b.M44);
		}

		public static Matrix4F operator *(Matrix4F a, Matrix4F b)
		{
			return Multiply(a, b);
		}

		public static bool operator ==(Matrix4F a, Matrix4F b) { return a.Equals(b); }
		public static bool operator !=(Matrix4F a, Matrix4F b) { return !a.Equals(b); }

		public bool Equals(Matrix4F o)
		{
			return M11 == o.M11 && M12 == o.M12 && M13 == o.M13 && M14 == o.M14
				&& M21 == o.M21 && M22 == o.M22 && M23 == o.M23 && M24 == o.M24
				&& M31 == o.M31 && M32 == o.M32 && M33 == o.M33 && M34 == o.M34
				&& M41 == o.M41 && M42 == o.M42 && M43 == o.M43 && M44 == o.M44;
		}

		public override bool Equals(object obj)
		{
			return obj is Matrix4F && Equals((Matrix4F)obj);
		}

		public override int GetHashCode()
		{
			unchecked {
				int hash = M11.GetHashCode();
				hash = hash * 397 ^ M22.GetHashCode();
				hash = hash * 397 ^ M33.GetHashCode();
				hash = hash * 397 ^ M41.GetHashCode();
				hash = hash * 397 ^ M42.GetHashCode();
				hash = hash * 397 ^ M43.GetHashCode();
				return hash;
			}
		}

		public override string ToString()
		{
			var c = CultureInfo.InvariantCulture;
			return string.Format(c, "[{0},{1},{2},{3}|{4},{5},{6},{7}|{8},{9},{10},{11}|{12},{13},{14},{15}]",
				M11, M12, M13, M14, M21, M22, M23, M24, M31, M32, M33, M34, M41, M42, M43, M44);
		}
	}
}
