// Stand-in for FNA's Microsoft.Xna.Framework.Matrix: a 4x4 float matrix in XNA's row-vector,
// right-handed convention, with the real transforms, products and inverse.
using System;

namespace Microsoft.Xna.Framework {
    [Serializable]
    public struct Matrix : IEquatable<Matrix> {
        public float M11, M12, M13, M14;
        public float M21, M22, M23, M24;
        public float M31, M32, M33, M34;
        public float M41, M42, M43, M44;

        private static readonly Matrix identity = new Matrix(
            1f, 0f, 0f, 0f,
            0f, 1f, 0f, 0f,
            0f, 0f, 1f, 0f,
            0f, 0f, 0f, 1f);

        public static Matrix Identity { get { return identity; } }

        public Matrix(
            float m11, float m12, float m13, float m14,
            float m21, float m22, float m23, float m24,
            float m31, float m32, float m33, float m34,
            float m41, float m42, float m43, float m44) {
            M11 = m11; M12 = m12; M13 = m13; M14 = m14;
            M21 = m21; M22 = m22; M23 = m23; M24 = m24;
            M31 = m31; M32 = m32; M33 = m33; M34 = m34;
            M41 = m41; M42 = m42; M43 = m43; M44 = m44;
        }

        public Vector3 Translation {
            get { return new Vector3(M41, M42, M43); }
            set { M41 = value.X; M42 = value.Y; M43 = value.Z; }
        }

        public Vector3 Up {
            get { return new Vector3(M21, M22, M23); }
            set { M21 = value.X; M22 = value.Y; M23 = value.Z; }
        }

        public Vector3 Down {
            get { return new Vector3(-M21, -M22, -M23); }
        }

        public Vector3 Right {
            get { return new Vector3(M11, M12, M13); }
            set { M11 = value.X; M12 = value.Y; M13 = value.Z; }
        }

        public Vector3 Left {
            get { return new Vector3(-M11, -M12, -M13); }
        }

        public Vector3 Forward {
            get { return new Vector3(-M31, -M32, -M33); }
            set { M31 = -value.X; M32 = -value.Y; M33 = -value.Z; }
        }

        public Vector3 Backward {
            get { return new Vector3(M31, M32, M33); }
            set { M31 = value.X; M32 = value.Y; M33 = value.Z; }
        }

        public static Matrix CreateTranslation(float x, float y, float z) {
            Matrix m = identity;
            m.M41 = x;
            m.M42 = y;
            m.M43 = z;
            return m;
        }

        public static Matrix CreateTranslation(Vector3 position) {
            return CreateTranslation(position.X, position.Y, position.Z);
        }

        public static Matrix CreateScale(float x, float y, float z) {
            Matrix m = identity;
            m.M11 = x;
            m.M22 = y;
            m.M33 = z;
            return m;
        }

        public static Matrix CreateScale(float scale) {
            return CreateScale(scale, scale, scale);
        }

        public static Matrix CreateScale(Vector3 scales) {
            return CreateScale(scales.X, scales.Y, scales.Z);
        }

        public static Matrix CreateRotationX(float radians) {
            float c = (float)Math.Cos(radians);
            float s = (float)Math.Sin(radians);
            Matrix m = identity;
            m.M22 = c;
            m.M23 = s;
            m.M32 = -s;
            m.M33 = c;
            return m;
        }

        public static Matrix CreateRotationY(float radians) {
            float c = (float)Math.Cos(radians);
            float s = (float)Math.Sin(radians);
            Matrix m = identity;
            m.M11 = c;
            m.M13 = -s;
            m.M31 = s;
            m.M33 = c;
            return m;
        }

        public static Matrix CreateRotationZ(float radians) {
            float c = (float)Math.Cos(radians);
            float s = (float)Math.Sin(radians);
            Matrix m = identity;
            m.M11 = c;
            m.M12 = s;
            m.M21 = -s;
            m.M22 = c;
            return m;
        }

        /// <summary>Roll about Z first, then pitch about X, then yaw about Y.</summary>
        public static Matrix CreateFromYawPitchRoll(float yaw, float pitch, float roll) {
            return CreateRotationZ(roll) * CreateRotationX(pitch) * CreateRotationY(yaw);
        }

        /// <summary>Rotation of the given angle about a unit axis.</summary>
        public static Matrix CreateFromAxisAngle(Vector3 axis, float angle) {
            float x = axis.X, y = axis.Y, z = axis.Z;
            float s = (float)Math.Sin(angle);
            float c = (float)Math.Cos(angle);
            float xx = x * x, yy = y * y, zz = z * z;
            float xy = x * y, xz = x * z, yz = y * z;
            Matrix m = identity;
            m.M11 = xx + c * (1f - xx);
            m.M12 = xy - c * xy + s * z;
            m.M13 = xz - c * xz - s * y;
            m.M21 = xy - c * xy - s * z;
            m.M22 = yy + c * (1f - yy);
            m.M23 = yz - c * yz + s * x;
            m.M31 = xz - c * xz + s * y;
            m.M32 = yz - c * yz - s * x;
            m.M33 = zz + c * (1f - zz);
            return m;
        }

        /// <summary>A right-handed view matrix looking from cameraPosition at cameraTarget.</summary>
        public static Matrix CreateLookAt(Vector3 cameraPosition, Vector3 cameraTarget, Vector3 cameraUpVector) {
            Vector3 zAxis = Vector3.Normalize(cameraPosition - cameraTarget);
            Vector3 xAxis = Vector3.Normalize(Vector3.Cross(cameraUpVector, zAxis));
            Vector3 yAxis = Vector3.Cross(zAxis, xAxis);
            return new Matrix(
                xAxis.X, yAxis.X, zAxis.X, 0f,
                xAxis.Y, yAxis.Y, zAxis.Y, 0f,
                xAxis.Z, yAxis.Z, zAxis.Z, 0f,
                -Vector3.Dot(xAxis, cameraPosition), -Vector3.Dot(yAxis, cameraPosition), -Vector3.Dot(zAxis, cameraPosition), 1f);
        }

        /// <summary>A right-handed perspective projection mapping depth near..far to 0..1.</summary>
        public static Matrix CreatePerspectiveFieldOfView(float fieldOfView, float aspectRatio, float nearPlaneDistance, float farPlaneDistance) {
            if (fieldOfView <= 0f || fieldOfView >= MathHelper.Pi) {
                throw new ArgumentException("fieldOfView <= 0 or >= PI");
            }
            if (nearPlaneDistance <= 0f) {
                throw new ArgumentException("nearPlaneDistance <= 0");
            }
            if (farPlaneDistance <= 0f) {
                throw new ArgumentException("farPlaneDistance <= 0");
            }
            if (nearPlaneDistance >= farPlaneDistance) {
                throw new ArgumentException("nearPlaneDistance >= farPlaneDistance");
            }
            float yScale = 1f / (float)Math.Tan(fieldOfView * 0.5f);
            float xScale = yScale / aspectRatio;
            Matrix m = new Matrix();
            m.M11 = xScale;
            m.M22 = yScale;
            m.M33 = farPlaneDistance / (nearPlaneDistance - farPlaneDistance);
            m.M34 = -1f;
            m.M43 = (nearPlaneDistance * farPlaneDistance) / (nearPlaneDistance - farPlaneDistance);
            return m;
        }

        /// <summary>A right-handed orthographic projection of the given view volume size.</summary>
        public static Matrix CreateOrthographic(float width, float height, float zNearPlane, float zFarPlane) {
            Matrix m = identity;
            m.M11 = 2f / width;
            m.M22 = 2f / height;
            m.M33 = 1f / (zNearPlane - zFarPlane);
            m.M43 = zNearPlane / (zNearPlane - zFarPlane);
            return m;
        }

        public static Matrix CreateOrthographicOffCenter(float left, float right, float bottom, float top, float zNearPlane, float zFarPlane) {
            Matrix m = identity;
            m.M11 = 2f / (right - left);
            m.M22 = 2f / (top - bottom);
            m.M33 = 1f / (zNearPlane - zFarPlane);
            m.M41 = (left + right) / (left - right);
            m.M42 = (top + bottom) / (bottom - top);
            m.M43 = zNearPlane / (zNearPlane - zFarPlane);
            return m;
        }

        public static Matrix Multiply(Matrix a, Matrix b) {
            Matrix result;
            Multiply(ref a, ref b, out result);
            return result;
        }

        public static void Multiply(ref Matrix a, ref Matrix b, out Matrix result) {
            result = new Matrix(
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

        public static Matrix Multiply(Matrix a, float scale) {
            return new Matrix(
                a.M11 * scale, a.M12 * scale, a.M13 * scale, a.M14 * scale,
                a.M21 * scale, a.M22 * scale, a.M23 * scale, a.M24 * scale,
                a.M31 * scale, a.M32 * scale, a.M33 * scale, a.M34 * scale,
                a.M41 * scale, a.M42 * scale, a.M43 * scale, a.M44 * scale);
        }

        public static Matrix Transpose(Matrix m) {
            return new Matrix(
                m.M11, m.M21, m.M31, m.M41,
                m.M12, m.M22, m.M32, m.M42,
                m.M13, m.M23, m.M33, m.M43,
                m.M14, m.M24, m.M34, m.M44);
        }

        public float Determinant() {
            float s0 = M33 * M44 - M34 * M43;
            float s1 = M32 * M44 - M34 * M42;
            float s2 = M32 * M43 - M33 * M42;
            float s3 = M31 * M44 - M34 * M41;
            float s4 = M31 * M43 - M33 * M41;
            float s5 = M31 * M42 - M32 * M41;
            return M11 * (M22 * s0 - M23 * s1 + M24 * s2)
                - M12 * (M21 * s0 - M23 * s3 + M24 * s4)
                + M13 * (M21 * s1 - M22 * s3 + M24 * s5)
                - M14 * (M21 * s2 - M22 * s4 + M23 * s5);
        }

        public static Matrix Invert(Matrix matrix) {
            Matrix result;
            Invert(ref matrix, out result);
            return result;
        }

        /// <summary>The inverse by cofactors; a singular matrix gives non-finite entries, as in XNA.</summary>
        public static void Invert(ref Matrix m, out Matrix result) {
            double a = m.M11, b = m.M12, c = m.M13, d = m.M14;
            double e = m.M21, f = m.M22, g = m.M23, h = m.M24;
            double i = m.M31, j = m.M32, k = m.M33, l = m.M34;
            double mm = m.M41, n = m.M42, o = m.M43, p = m.M44;

            double kp_lo = k * p - l * o;
            double jp_ln = j * p - l * n;
            double jo_kn = j * o - k * n;
            double ip_lm = i * p - l * mm;
            double io_km = i * o - k * mm;
            double in_jm = i * n - j * mm;

            double a11 = f * kp_lo - g * jp_ln + h * jo_kn;
            double a12 = -(e * kp_lo - g * ip_lm + h * io_km);
            double a13 = e * jp_ln - f * ip_lm + h * in_jm;
            double a14 = -(e * jo_kn - f * io_km + g * in_jm);

            double det = a * a11 + b * a12 + c * a13 + d * a14;
            double inv = 1.0 / det;

            double gp_ho = g * p - h * o;
            double fp_hn = f * p - h * n;
            double fo_gn = f * o - g * n;
            double ep_hm = e * p - h * mm;
            double eo_gm = e * o - g * mm;
            double en_fm = e * n - f * mm;

            double gl_hk = g * l - h * k;
            double fl_hj = f * l - h * j;
            double fk_gj = f * k - g * j;
            double el_hi = e * l - h * i;
            double ek_gi = e * k - g * i;
            double ej_fi = e * j - f * i;

            result = new Matrix(
                (float)(a11 * inv),
                (float)(-(b * kp_lo - c * jp_ln + d * jo_kn) * inv),
                (float)((b * gp_ho - c * fp_hn + d * fo_gn) * inv),
                (float)(-(b * gl_hk - c * fl_hj + d * fk_gj) * inv),
                (float)(a12 * inv),
                (float)((a * kp_lo - c * ip_lm + d * io_km) * inv),
                (float)(-(a * gp_ho - c * ep_hm + d * eo_gm) * inv),
                (float)((a * gl_hk - c * el_hi + d * ek_gi) * inv),
                (float)(a13 * inv),
                (float)(-(a * jp_ln - b * ip_lm + d * in_jm) * inv),
                (float)((a * fp_hn - b * ep_hm + d * en_fm) * inv),
                (float)(-(a * fl_hj - b * el_hi + d * ej_fi) * inv),
                (float)(a14 * inv),
                (float)((a * jo_kn - b * io_km + c * in_jm) * inv),
                (float)(-(a * fo_gn - b * eo_gm + c * en_fm) * inv),
                (float)((a * fk_gj - b * ek_gi + c * ej_fi) * inv));
        }

        public static Matrix operator *(Matrix a, Matrix b) {
            Matrix result;
            Multiply(ref a, ref b, out result);
            return result;
        }

        public static Matrix operator *(Matrix a, float scale) {
            return Multiply(a, scale);
        }

        public static Matrix operator +(Matrix a, Matrix b) {
            return new Matrix(
                a.M11 + b.M11, a.M12 + b.M12, a.M13 + b.M13, a.M14 + b.M14,
                a.M21 + b.M21, a.M22 + b.M22, a.M23 + b.M23, a.M24 + b.M24,
                a.M31 + b.M31, a.M32 + b.M32, a.M33 + b.M33, a.M34 + b.M34,
                a.M41 + b.M41, a.M42 + b.M42, a.M43 + b.M43, a.M44 + b.M44);
        }

        public static Matrix operator -(Matrix a, Matrix b) {
            return a + Multiply(b, -1f);
        }

        public static bool operator ==(Matrix a, Matrix b) {
            return a.M11 == b.M11 && a.M12 == b.M12 && a.M13 == b.M13 && a.M14 == b.M14
                && a.M21 == b.M21 && a.M22 == b.M22 && a.M23 == b.M23 && a.M24 == b.M24
                && a.M31 == b.M31 && a.M32 == b.M32 && a.M33 == b.M33 && a.M34 == b.M34
                && a.M41 == b.M41 && a.M42 == b.M42 && a.M43 == b.M43 && a.M44 == b.M44;
        }

        public static bool operator !=(Matrix a, Matrix b) {
            return !(a == b);
        }

        public bool Equals(Matrix other) {
            return this == other;
        }

        public override bool Equals(object obj) {
            return obj is Matrix && Equals((Matrix)obj);
        }

        public override int GetHashCode() {
            return M11.GetHashCode() + M12.GetHashCode() + M13.GetHashCode() + M14.GetHashCode()
                + M21.GetHashCode() + M22.GetHashCode() + M23.GetHashCode() + M24.GetHashCode()
                + M31.GetHashCode() + M32.GetHashCode() + M33.GetHashCode() + M34.GetHashCode()
                + M41.GetHashCode() + M42.GetHashCode() + M43.GetHashCode() + M44.GetHashCode();
        }

        public override string ToString() {
            return "{M11:" + M11 + " M12:" + M12 + " M13:" + M13 + " M14:" + M14 + "}"
                + " {M21:" + M21 + " M22:" + M22 + " M23:" + M23 + " M24:" + M24 + "}"
                + " {M31:" + M31 + " M32:" + M32 + " M33:" + M33 + " M34:" + M34 + "}"
                + " {M41:" + M41 + " M42:" + M42 + " M43:" + M43 + " M44:" + M44 + "}";
        }
    }
}
