/*
 * Converts colors between packed 8-bit sRGB colors, linear float vectors and a square-root-encoded
 * RootedColor form, and blends them bilinearly. A static constructor fills lookup tables once, and
 * the table-based conversions index them. Decoding uses 256-entry tables keyed by a channel byte.
 * Encoding truncates a 0..1 float times 4095 and indexes a 4096-entry table, so those float inputs
 * must lie in 0..1. Quad and oct blends interpolate in linear space before encoding, and other
 * helpers repack channel orders, parse and print hex strings, measure weighted channel distance
 * and convert between RGB and HSV.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Runtime;
using System.Runtime.CompilerServices;
using Microsoft.Xna.Framework;
using Plukit.Base;
using Dornenor.Draw;

namespace Dornenor.Core
{
	public static class ColorMath
	{
		/// <summary>
		/// Decodes an sRGB channel byte to linear light through the sRGB curve; e.g. byte 128 gives
		/// about 0.216.
		/// </summary>
		private static readonly float[] ColorByteToLinearFloat                    = new float[256];
		/// <summary>
		/// Encodes linear light to an sRGB byte, indexed by the linear value times 4095 and
		/// truncated.
		/// </summary>
		private static readonly byte[]  LinearFloatToColorByte                    = new byte[4096];
		private static readonly byte[]  LinearByteToColorByte                     = new byte[256];

		/// <summary>
		/// Plain byte/255 scale with no curve, used for alpha and for channels stored without
		/// gamma.
		/// </summary>
		public static readonly float[] ColorByteToPreLinearFloat                  = new float[256];
		/// <summary>
		/// Inverse of the plain scale: index i gives i/4095·255.9999 truncated, so index 4095 gives
		/// 255.
		/// </summary>
		private static readonly byte[]  PreLinearFloatToColorByte                 = new byte[4096];
		/// <summary>
		/// Square-root encoding of a 0..1 linear value at 4095 steps, the form RootedColor channels
		/// take; e.g. 0.25 gives index 1023, sqrt(0.2498)·255.9999 ≈ 127.95, so byte 127.
		/// </summary>
		public static readonly byte[]   PreLinearFloatToRootedColorByte           = new byte[4096];

		/// <summary>
		/// Inverse of the square-root encoding: (i/255)².
		/// </summary>
		private static readonly float[] RootedColorByteToLinearFloat              = new float[256];

		/// <summary>
		/// Square-root encoding keyed by a linear byte, used when a single grey byte becomes a
		/// RootedColor.
		/// </summary>
		private static readonly byte[]  LinearByteToRootedByte                    = new byte[256];

		/// <summary>
		/// Square-root table for the integer blend, sized 4065 so index 4064 holds sqrt(1) = 255;
		/// the blend's shift lands exactly in 0..4064.
		/// </summary>
		private static readonly byte[]  PreLinearByteToRootedColorByte            = new byte[4065];

		private const float             Scalar255                                 = 1.0f / 255.0f;
		/// <summary>
		/// Dividing a squared rooted byte by 255² turns it back into linear 0..1 with one multiply.
		/// </summary>
		private const float             Scalar255255                              = 1.0f / (255.0f * 255.0f);

		/// <summary>
		/// Fills every table once before first use. The 255.9999 multiplier lets the top input map
		/// to 255 while truncation gives each byte value an equal slice of the input range, never
		/// reaching 256.
		/// </summary>
		static ColorMath()
		{    
			for(var i = 0; i != 256; i++) ColorByteToLinearFloat[i]       = FromSrgbToLinear(i / 255.0f);
			for(var i = 0; i != 4096; i++) LinearFloatToColorByte[i]      = (byte)(FromLinearToSrgb(i / 4095.0f) * 255.9999f);
			for(var i = 0; i != 256; i++) LinearByteToColorByte[i]        = (byte)(FromLinearToSrgb(i / 255.0f) * 255.9999f);
			for(var i = 0; i != 4096; i++) PreLinearFloatToRootedColorByte[i] = (byte)(Math.Sqrt(i / 4095.0f) * 255.9999f);
			for(var i = 0; i != 256; i++) RootedColorByteToLinearFloat[i]     = (i / 255.0f) * (i / 255.0f);
			for(var i = 0; i != 256; i++) LinearByteToRootedByte[i]           = (byte)(Math.Sqrt(i / 255.0f) * 255.9999f);

			for(var i = 0; i != 256; i++) ColorByteToPreLinearFloat[i] = i / 255.0f;
			for(var i = 0; i != 4096; i++) PreLinearFloatToColorByte[i] = (byte)((i / 4095.0f) * 255.9999f);
			// Uses 4064 steps in double precision to match the integer blend's index range.
			for(var i = 0; i != 4065; i++) PreLinearByteToRootedColorByte[i] = (byte)(Math.Sqrt(i / 4064.0) * 255.9999);
		}

		/// <summary>
		/// Formats as eight uppercase hex digits in A, R, G, B order from high to low; e.g. opaque
		/// red gives "FFFF0000", which ParseString reads back.
		/// </summary>
		public static string ToString(Color color)
		{
			uint result = (uint) color.A << 24;
			result      |= (uint) color.R << 16;
			result      |= (uint) color.G << 8;
			result      |= (uint) color.B;

			return result.ToString("X", CultureInfo.InvariantCulture).PadLeft(8, '0');
		}

		public static Color ParseString(this string color)
		{
			var result = new Color();

			// HexNumber accepts no 0x prefix; non-hex text throws FormatException and more than
			// eight significant digits throw OverflowException.
			var value = uint.Parse(color, NumberStyles.HexNumber, CultureInfo.InvariantCulture);

			// Only an eight-character string carries alpha; any other length is read as RGB and
			// made opaque, e.g. "FF8000" gives R=255, G=128, B=0, A=255.
			result.A = color.Length == 8 ? (byte) ((value >> 24) & 255) : (byte) 255;
			result.R = (byte) ((value >> 16) & 255);
			result.G = (byte) ((value >> 8) & 255);
			result.B = (byte) (value & 255);

			return result;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
        [System.Runtime.TargetedPatchingOptOut("Performance critical to inline this type of method across NGen image boundaries")]
        public static Vector4F FromSrgbColorToLinearVec4(this Color color)
		{
			// PackedValue keeps R in the low byte and A in the high byte, so shifts by 0, 8, 16
			// and 24 yield R, G, B, A.
			var color_packed = color.PackedValue;
			var r            = (byte) (color_packed >> 0);
			var g            = (byte) (color_packed >> 8);
			var b            = (byte) (color_packed >> 16);
			var a            = (byte) (color_packed >> 24);

			var result = new Vector4F();

			result.X = ColorByteToLinearFloat[r];
			result.Y = ColorByteToLinearFloat[g];
			result.Z = ColorByteToLinearFloat[b];
			// Alpha is not gamma-encoded, so it is only scaled by 1/255.
			result.W = ColorByteToPreLinearFloat[a];

			return result;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
        [System.Runtime.TargetedPatchingOptOut("Performance critical to inline this type of method across NGen image boundaries")]
        public static Color FromLinearVec4ToSrgbColor(this Vector4F linear)
		{
			// Each component must lie in 0..1: the truncated index then runs 0..4095, while a
			// negative or larger value indexes outside the table and throws.
			var result = new Color();

            // Convert to 8-bit colors, force conversion at the byte level
            // so that incoming vector isn't normalized.
            var r = (uint)(LinearFloatToColorByte[(int)(linear.X * 4095.0f)]);
            var g = (uint)(LinearFloatToColorByte[(int)(linear.Y * 4095.0f)]) << 8;
            var b = (uint)(LinearFloatToColorByte[(int)(linear.Z * 4095.0f)]) << 16;
            var a = (uint)(PreLinearFloatToColorByte[(int)(linear.W * 4095.0f)]) << 24;

			result.PackedValue = a | r | g | b;
			return result;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
        [System.Runtime.TargetedPatchingOptOut("Performance critical to inline this type of method across NGen image boundaries")]
        public static Vector3F FromSrgbColorToLinearVec3(Color color)
		{
			var packedValue = color.PackedValue;
			var r           = (byte) (packedValue >> 0);
			var g           = (byte) (packedValue >> 8);
			var b           = (byte) (packedValue >> 16);

			var result = new Vector3F();

			result.X = ColorByteToLinearFloat[r];
			result.Y = ColorByteToLinearFloat[g];
			result.Z = ColorByteToLinearFloat[b];

			return result;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		[System.Runtime.TargetedPatchingOptOut("Performance critical to inline this type of method across NGen image boundaries")]
        public static Color FromLinearVec3ToSrgbColor(Vector3F linear)
		{
            var result = new Color();

            // Convert to 8-bit colors, force conversion at the byte level
            // so that incoming vector isn't normalized.
            var r = (uint)(LinearFloatToColorByte[(int)(linear.X * 4095.0f)]);
            var g = (uint)(LinearFloatToColorByte[(int)(linear.Y * 4095.0f)]) << 8;
            var b = (uint)(LinearFloatToColorByte[(int)(linear.Z * 4095.0f)]) << 16;
            // No alpha input exists, so the result is always fully opaque.
            var a = (uint)0xFF000000;

            result.PackedValue = a | r | g | b;
			return result;
		}

        /// <summary>
        /// Components are taken as already encoded and only quantized with the plain scale, with no
        /// transfer curve; alpha is fixed at 255.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [System.Runtime.TargetedPatchingOptOut("Performance critical to inline this type of method across NGen image boundaries")]
        public static Color FromSrgbVec3ToSrgbColor(Vector3F linear)
        {
            var res = new Color();
            res.A = 0xFF;
            res.R = PreLinearFloatToColorByte[(int)(linear.X * 4095.0f)];
            res.G = PreLinearFloatToColorByte[(int)(linear.Y * 4095.0f)];
            res.B = PreLinearFloatToColorByte[(int)(linear.Z * 4095.0f)];
            return res;
        }

        /// <summary>
        /// Blends in linear light rather than on encoded bytes, so a half mix of black and white
        /// decodes to about 0.5 and re-encodes to about 188 rather than 127. A mix in 0..1 keeps
        /// the result inside the tables.
        /// </summary>
        public static Color LerpSrgbColor(Color self, Color other, float mix)
		{
			var v3 = Vector4F.Lerp(FromSrgbColorToLinearVec4(self), FromSrgbColorToLinearVec4(other), mix);
			return FromLinearVec4ToSrgbColor(v3);
		}

		/// <summary>
		/// sRGB decoding: a linear segment up to 0.04045 and a 2.4 power curve above it.
		/// </summary>
		private static float FromSrgbToLinear(float v)
		{
			const double a = 0.055;
			return v <= 0.04045f ? v / 12.92f : (float) Math.Pow((v + a) / (1.0 + a), 2.4);
		}

		/// <summary>
		/// Inverse of FromSrgbToLinear, switching at linear 0.0031308; inputs in 0..1 give 0..1,
		/// which the table construction relies on.
		/// </summary>
		public static float FromLinearToSrgb(float v)
		{
			const double a = 0.055;
			return v <= 0.0031308f ? v * 12.92f : (float) (Math.Pow(v, 1.0 / 2.4) * (1.0 + a) - a);
		}

		/// <summary>
		/// Weighted sum of linear RGB; the weights add to 1, so 0..1 inputs give 0..1, and alpha is
		/// ignored.
		/// </summary>
		public static float LinearToMonochrome(Vector4F v)
		{
			const float r = 0.2126f;
			const float g = 0.7152f;
			const float b = 0.0722f;
			return r * v.X + g * v.Y + b * v.Z;
		}

		/// <summary>
		/// Decodes both colors to linear, takes per-channel absolute differences and weights them
		/// as in LinearToMonochrome; alpha is ignored and the result lies in 0..1, e.g. black
		/// against pure green gives 0.7152.
		/// </summary>
		public static float SrgbColorDistance(Color a, Color b)
		{
			const float r = 0.2126f;
			const float g = 0.7152f;
			const float l = 0.0722f;
			var         a_packedvalue = a.PackedValue;

			var ar = (byte)a_packedvalue;
			var ag = (byte)(a_packedvalue >> 8);
			var ab = (byte)(a_packedvalue >> 16);

			var b_packedvalue = b.PackedValue;

			var br = (byte)b_packedvalue;
			var bg = (byte)(b_packedvalue >> 8);
			var bb = (byte)(b_packedvalue >> 16);

			var rd = ColorByteToLinearFloat[ar];
			var gd = ColorByteToLinearFloat[ag];
			var bd = ColorByteToLinearFloat[ab];

			var rd2 = ColorByteToLinearFloat[br];
			var gd2 = ColorByteToLinearFloat[bg];
			var bd2 = ColorByteToLinearFloat[bb];

			rd -= rd2;
			gd -= gd2;
			bd -= bd2;

			if (rd < 0) rd = -rd;
			if (gd < 0) gd = -gd;
			if (bd < 0) bd = -bd;

			return r * rd + g * gd + l * bd;
		}

        /// <summary>
        /// Squaring each rooted byte gives linear light scaled by 65025, so the weighted difference
        /// spans 0..65025 and the final divide by 255 leaves 0..255, not the 0..1 of
        /// SrgbColorDistance; black against rooted green 255 gives 0.7152·255 ≈ 182.4.
        /// </summary>
        public static float RootedColorDistance(RootedColor a, RootedColor b)
        {
            const float r = 0.2126f;
            const float g = 0.7152f;
            const float l = 0.0722f;
            var a_packedvalue = a.PackedValue;

            var ar = (byte)a_packedvalue;
            var ag = (byte)(a_packedvalue >> 8);
            var ab = (byte)(a_packedvalue >> 16);

            var b_packedvalue = b.PackedValue;

            var br = (byte)b_packedvalue;
            var bg = (byte)(b_packedvalue >> 8);
            var bb = (byte)(b_packedvalue >> 16);

            var rd = ar * ar;
			var gd = ag * ag;
			var bd = ab * ab;


			var rd2 = br * br;
			var gd2 = bg * bg;
			var bd2 = bb * bb;


            rd -= rd2;
            gd -= gd2;
            bd -= bd2;

            if (rd < 0) rd = -rd;
            if (gd < 0) gd = -gd;
            if (bd < 0) bd = -bd;

            return (r * rd + g * gd + l * bd) * (1.0f / 255.0f);
        }

		/// <summary>
		/// Reads R from bits 16–23, G from 8–15, B from 0–7 and A from 24–31.
		/// </summary>
		public static Color FromBgra(uint color)
		{
			return new Color((int) (color >> 16) & 255,
				(int) (color >>  8) & 255,
				(int)  color        & 255,
				(int) (color >> 24) & 255);
		}

		/// <summary>
		/// Uses the bits as PackedValue unchanged, R in bits 0–7 up to A in bits 24–31.
		/// </summary>
		public static Color FromRgba(uint color)
		{
			var result = new Color();
			result.PackedValue = color;
			return result;
		}

		/// <summary>
		/// Reads A from the low byte, R from bits 8–15, G from 16–23 and B from the high byte.
		/// </summary>
		public static Color FromArgb(uint color)
		{
			return new Color((int) (color >>  8) & 255,
				(int) (color >> 16) & 255,
				(int) (color >> 24) & 255,
				(int)  color        & 255);
		}

		/// <summary>
		/// Reads R from the high byte, then G and B, with A in the low byte.
		/// </summary>
		public static Color FromAbgr(uint color)
		{
			return new Color((int) (color >> 24) & 255,
				(int) (color >> 16) & 255,
				(int) (color >>  8) & 255,
				(int)  color        & 255);
		}

		/// <summary>
		/// A fully transparent color returns unchanged; any other alpha is raised to 255 while RGB
		/// is kept.
		/// </summary>
		public static Color SaturateAlpha(Color color)
		{
			if((color.PackedValue & 0xFF000000) == 0)
			{
				return color;
			}

			color.PackedValue |= 0xFF000000;
			return color;
		}

		/// <summary>
		/// Square-root encodes RGB and plainly scales alpha; components must lie in 0..1 or the
		/// index leaves 0..4095.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
        [System.Runtime.TargetedPatchingOptOut("Performance critical to inline this type of method across NGen image boundaries")]
        public static RootedColor FromLinearVec4ToRootedColor(this Vector4F vec4)
		{
			// Every field of this starting value is overwritten by the packed value below.
			var rcol = RootedColor.Black;

            var r = (uint)(PreLinearFloatToRootedColorByte[(int)(vec4.X * 4095.0f)]);
            var g = (uint)(PreLinearFloatToRootedColorByte[(int)(vec4.Y * 4095.0f)]) << 8;
            var b = (uint)(PreLinearFloatToRootedColorByte[(int)(vec4.Z * 4095.0f)]) << 16;
			var a = (uint)(PreLinearFloatToColorByte[(int)(vec4.W * 4095.0f)]) << 24;

			rcol.PackedValue = r | g | b | a;

			return rcol;
		}

		/// <summary>
		/// Squares each rooted byte and divides by 255² to recover linear 0..1, while alpha is only
		/// divided by 255; e.g. R=128 gives 16384/65025 ≈ 0.252.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		[System.Runtime.TargetedPatchingOptOut("Performance critical to inline this type of method across NGen image boundaries")]
		public static Vector4F FromRootedColorToLinearVec4(RootedColor color)
		{
			Vector4F result;

			var r = color.PackedValue & 255;
			var g = (color.PackedValue >> 8)  & 255;
			var b = (color.PackedValue >> 16) & 255;
			var a = (color.PackedValue >> 24);

			result.X = (r * r) * Scalar255255;
			result.Y = (g * g) * Scalar255255;
			result.Z = (b * b) * Scalar255255;
			result.W = (a)      * Scalar255;

			return result;
		}

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [System.Runtime.TargetedPatchingOptOut("Performance critical to inline this type of method across NGen image boundaries")]
        public static Vector3F FromRootedColorToLinearVec3(RootedColor color)
        {
            Vector3F result;

            var r = color.PackedValue & 255;
            var g = (color.PackedValue >> 8) & 255;
            var b = (color.PackedValue >> 16) & 255;

            result.X = (r * r) * Scalar255255;
            result.Y = (g * g) * Scalar255255;
            result.Z = (b * b) * Scalar255255;

            return result;
        }


		/// <summary>
		/// Bilinear blend: a→b along u forms the v=0 edge, c→d along u the v=1 edge, and v blends
		/// between them. With corners and weights in 0..1 the result stays in 0..1 and indexes the
		/// tables safely.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
        [System.Runtime.TargetedPatchingOptOut("Performance critical to inline this type of method across NGen image boundaries")]
        public static RootedColor LerpLinearQuadToRootedColor(Vector4F a, Vector4F b, Vector4F c, Vector4F d, float u, float v)
		{
			var x0 = a.X + (b.X - a.X) * u;
			var y0 = a.Y + (b.Y - a.Y) * u;
			var z0 = a.Z + (b.Z - a.Z) * u;
			var w0 = a.W + (b.W - a.W) * u;

			var x1 = c.X + (d.X - c.X) * u;
			var y1 = c.Y + (d.Y - c.Y) * u;
			var z1 = c.Z + (d.Z - c.Z) * u;
			var w1 = c.W + (d.W - c.W) * u;

			var x = x0 + (x1 - x0) * v;
			var y = y0 + (y1 - y0) * v;
			var z = z0 + (z1 - z0) * v;
			var w = w0 + (w1 - w0) * v;

            var r = (uint)(PreLinearFloatToRootedColorByte[(int)(x * 4095.0f)]);
            var g = (uint)(PreLinearFloatToRootedColorByte[(int)(y * 4095.0f)]) << 8;
            var blue = (uint)(PreLinearFloatToRootedColorByte[(int)(z * 4095.0f)]) << 16;
            var alpha = (uint)(PreLinearFloatToColorByte[(int)(w * 4095.0f)]) << 24;

			RootedColor result;
			result.PackedValue = r | g | blue | alpha;
			return result;
		}
		//AO Should be 0-16, u, v also between 0 and 16
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
        [System.Runtime.TargetedPatchingOptOut("Performance critical to inline this type of method across NGen image boundaries")]
        public static RootedColor LerpLinearQuadToRootedColor(Vector4F a, Vector4F b, Vector4F c, Vector4F d, int u, int v)
		{
			// Fixed-point form: each stage multiplies the base by 16 instead of dividing by the
			// weight range, so x is 256 times the bilinear value; e.g. u=8, v=0 gives x0 = 8(a+b)
			// and x = 128(a+b) = 256·(a+b)/2.
			var x0 = a.X * 16 + (b.X - a.X) * u;
			var x1 = c.X * 16 + (d.X - c.X) * u;
			var x = x0 * 16 + (x1 - x0) * v;

			var y0 = a.Y * 16 + (b.Y - a.Y) * u;
			var y1 = c.Y * 16 + (d.Y - c.Y) * u;
			var y = y0 * 16 + (y1 - y0) * v;

			var z0 = a.Z * 16 + (b.Z - a.Z) * u;
			var z1 = c.Z * 16 + (d.Z - c.Z) * u;
			var z = z0 * 16 + (z1 - z0) * v;

			var w0 = a.W * 16 + (b.W - a.W) * u;
			var w1 = c.W * 16 + (d.W - c.W) * u;
			var w = w0 * 16 + (w1 - w0) * v;

            // Multiplying by 4095 and shifting right by 8 removes the 256 scale, so corners in
            // 0..1 with u, v in 0..16 keep the index within 0..4095.
            var r = (uint)(PreLinearFloatToRootedColorByte[((int)(x * 4095.0f)) >> 8]);
            var g = (uint)(PreLinearFloatToRootedColorByte[((int)(y * 4095.0f)) >> 8]) << 8;
            var blue = (uint)(PreLinearFloatToRootedColorByte[((int)(z * 4095.0f)) >> 8]) << 16;
            var alpha = (uint)(PreLinearFloatToColorByte[((int)(w * 4095.0f)) >> 8]) << 24;

			RootedColor result;
			result.PackedValue = r | g | blue | alpha;
			return result;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
        [System.Runtime.TargetedPatchingOptOut("Performance critical to inline this type of method across NGen image boundaries")]
        public static RootedColor LerpRootedColorQuadToRootedColor128(RootedColor a, RootedColor b, RootedColor c,
			RootedColor d, int u, int v)
		{
			// Integer blend with u and v in 0..128: rooted channels are squared to linear light
			// scaled by 65025, and both stages multiply the base by 128, so x reaches at most
			// 65025·16384 = 1,065,369,600, still within int.
			var aRed = a.R * a.R;
			var bRed = b.R * b.R;
			var x0 = aRed * 128 + (bRed - aRed) * u;

			var cRed = c.R * c.R;
			var dRed = d.R * d.R;
			var x1 = cRed * 128 + (dRed - cRed) * u;

			var x = x0 * 128 + (x1 - x0) * v;

			var aGreen = a.G * a.G;
			var bGreen = b.G * b.G;
			var y0 = aGreen * 128 + (bGreen - aGreen) * u;

			var cGreen = c.G * c.G;
			var dGreen = d.G * d.G;
			var y1 = cGreen * 128 + (dGreen - cGreen) * u;

			var y = y0 * 128 + (y1 - y0) * v;

			var aBlue = a.B * a.B;
			var bBlue = b.B * b.B;
			var z0 = aBlue * 128 + (bBlue - aBlue) * u;

			var cBlue = c.B * c.B;
			var dBlue = d.B * d.B;
			var z1 = cBlue * 128 + (dBlue - cBlue) * u;

			var z = z0 * 128 + (z1 - z0) * v;

			// Alpha is blended as stored, without squaring.
			var aPacked = a.A;
			var bPacked = b.A;
			var w0 = aPacked * 128 + (bPacked - aPacked) * u;

			var cPacked = c.A;
			var dPacked = d.A;
			var w1 = cPacked * 128 + (dPacked - cPacked) * u;

			var w = w0 * 128 + (w1 - w0) * v;

			// Shifting by 18 divides by 16384·16, mapping the maximum to 4064, the last table
			// entry; four corners at R=255 give index 4064 and byte 255.
			var r = (uint)(PreLinearByteToRootedColorByte[x >> 18]);
			var g = (uint)(PreLinearByteToRootedColorByte[y >> 18]) << 8;
			var blue = (uint)(PreLinearByteToRootedColorByte[z >> 18]) << 16;
			// w is at most 255·16384, so shifting by 14 removes the blend scale and leaves the
			// alpha byte directly, with no lookup.
			var alpha = (uint)(w >> 14 << 24);

            RootedColor result;
			result.PackedValue = r | g | blue | alpha;
			return result;
		}

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [System.Runtime.TargetedPatchingOptOut("Performance critical to inline this type of method across NGen image boundaries")]
        public static RootedColor LerpLinearQuadToRootedColorClamped(Vector4F a, Vector4F b, Vector4F c, Vector4F d, float u, float v)
        {
            // Only the weights are clamped; corner values outside 0..1 can still index outside the
            // tables.
            u = u < 0 ? 0 : u > 1 ? 1 : u;
            v = v < 0 ? 0 : v > 1 ? 1 : v;

            var x0 = a.X + (b.X - a.X) * u;
            // The v=1 edge is computed inline; the arithmetic matches LerpLinearQuad.
            var x = x0 + (c.X + (d.X - c.X) * u- x0) * v;

            var y0 = a.Y + (b.Y - a.Y) * u;
            var y = y0 + (c.Y + (d.Y - c.Y) * u- y0) * v;

            var z0 = a.Z + (b.Z - a.Z) * u;
            var z = z0 + (c.Z + (d.Z - c.Z) * u- z0) * v;

            var w0 = a.W + (b.W - a.W) * u;
            var w = w0 + (c.W + (d.W - c.W) * u- w0) * v;

            var r = (uint)(PreLinearFloatToRootedColorByte[(int)(x * 4095.0f)]);
            var g = (uint)(PreLinearFloatToRootedColorByte[(int)(y * 4095.0f)]) << 8;
            var blue = (uint)(PreLinearFloatToRootedColorByte[(int)(z * 4095.0f)]) << 16;
            var alpha = (uint)(PreLinearFloatToColorByte[(int)(w * 4095.0f)]) << 24;

            RootedColor result;
            result.PackedValue = r | g | blue | alpha;
            return result;
        }

        /// <summary>
        /// Same bilinear layout as LerpLinearQuadToRootedColor, but returns the linear vector
        /// unencoded, so no range limit applies.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [System.Runtime.TargetedPatchingOptOut("Performance critical to inline this type of method across NGen image boundaries")]
        public static Vector4F LerpLinearQuad(Vector4F a, Vector4F b, Vector4F c, Vector4F d, float u, float v)
		{
			var x0 = a.X + (b.X - a.X) * u;
			var y0 = a.Y + (b.Y - a.Y) * u;
			var z0 = a.Z + (b.Z - a.Z) * u;
			var w0 = a.W + (b.W - a.W) * u;

			var x1 = c.X + (d.X - c.X) * u;
			var y1 = c.Y + (d.Y - c.Y) * u;
			var z1 = c.Z + (d.Z - c.Z) * u;
			var w1 = c.W + (d.W - c.W) * u;

			var x = x0 + (x1 - x0) * v;
			var y = y0 + (y1 - y0) * v;
			var z = z0 + (z1 - z0) * v;
			var w = w0 + (w1 - w0) * v;


			return new Vector4F(x, y, z, w);
		}

		/// <summary>
		/// Trilinear blend: one bilinear quad at w=0, one at w=1, then a linear blend between them
		/// by w.
		/// </summary>
		public static Vector4F LerpLinearOct(Vector4F a, Vector4F b, Vector4F c, Vector4F d, Vector4F e, Vector4F f,
			Vector4F g, Vector4F h, float u, float v, float w)
		{
			var i = LerpLinearQuad(a, b, c, d, u, v);
			var j = LerpLinearQuad(e, f, g, h, u, v);

			return Vector4F.Lerp(i, j, w);
		}

		/// <summary>
		/// Blends linear corners, then encodes RGB through the sRGB curve and alpha through the
		/// plain scale; blended values must lie in 0..1.
		/// </summary>
		public static Color LerpLinearQuadToSrgbColor(Vector4F a, Vector4F b, Vector4F c, Vector4F d, float u, 
			float v)
		{
			var x0 = a.X + (b.X - a.X) * u;
			var y0 = a.Y + (b.Y - a.Y) * u;
			var z0 = a.Z + (b.Z - a.Z) * u;
			var w0 = a.W + (b.W - a.W) * u;

			var x1 = c.X + (d.X - c.X) * u;
			var y1 = c.Y + (d.Y - c.Y) * u;
			var z1 = c.Z + (d.Z - c.Z) * u;
			var w1 = c.W + (d.W - c.W) * u;

			var x = x0 + (x1 - x0) * v;
			var y = y0 + (y1 - y0) * v;
			var z = z0 + (z1 - z0) * v;
			var w = w0 + (w1 - w0) * v;

            var r = (uint)(LinearFloatToColorByte[(int)(x * 4095.0f)]);
            var g = (uint)(LinearFloatToColorByte[(int)(y * 4095.0f)]) << 8;
            var blue = (uint)(LinearFloatToColorByte[(int)(z * 4095.0f)]) << 16;
            var alpha = (uint)(PreLinearFloatToColorByte[(int)(w * 4095.0f)]) << 24;

            var result = new Color();
			result.PackedValue = r | g | blue | alpha;
			return result;
		}

		/// <summary>
		/// Decodes the four sRGB corners to linear first, so the blend happens in linear light
		/// before re-encoding.
		/// </summary>
		public static Color LerpSrgbColorQuadToSrgbColor(Color a, Color b, Color c, Color d, float u,
			float v)
		{
			var va = FromSrgbColorToLinearVec4(a);
			var vb = FromSrgbColorToLinearVec4(b);
			var vc = FromSrgbColorToLinearVec4(c);
			var vd = FromSrgbColorToLinearVec4(d);

			var x0 = va.X + (vb.X - va.X) * u;
			var y0 = va.Y + (vb.Y - va.Y) * u;
			var z0 = va.Z + (vb.Z - va.Z) * u;
			var w0 = va.W + (vb.W - va.W) * u;

			var x1 = vc.X + (vd.X - vc.X) * u;
			var y1 = vc.Y + (vd.Y - vc.Y) * u;
			var z1 = vc.Z + (vd.Z - vc.Z) * u;
			var w1 = vc.W + (vd.W - vc.W) * u;

			var x = x0 + (x1 - x0) * v;
			var y = y0 + (y1 - y0) * v;
			var z = z0 + (z1 - z0) * v;
			var w = w0 + (w1 - w0) * v;

            var r = (uint)(LinearFloatToColorByte[(int)(x * 4095.0f)]);
            var g = (uint)(LinearFloatToColorByte[(int)(y * 4095.0f)]) << 8;
            var blue = (uint)(LinearFloatToColorByte[(int)(z * 4095.0f)]) << 16;
            var alpha = (uint)(PreLinearFloatToColorByte[(int)(w * 4095.0f)]) << 24;

            var result = new Color();
			result.PackedValue = r | g | blue | alpha;
			return result;
		}

		/// <summary>
		/// Bits 24–31 hold alpha, then R and G, with B in the low byte; the mask and cast keep the
		/// bit pattern of negative ints, which occur whenever alpha is 128 or more.
		/// </summary>
		public static Vector4F FromSrgbArgbToLinearVec4(int argb)
		{
			var color = new Color();
			var uargb = (uint) (argb & 0xFFFFFFFF);
			color.A = (byte) ((uargb >> 24) & 255);
			color.R = (byte) ((uargb >> 16) & 255);
			color.G = (byte) ((uargb >> 8) & 255);
			color.B = (byte) (uargb & 255);
			return FromSrgbColorToLinearVec4(color);
		}

		/// <summary>
		/// Same bit layout as FromSrgbArgbToLinearVec4, but decodes only RGB and ignores alpha.
		/// </summary>
		public static Vector3F FromSrgbArgbToLinearVec3F(int argb)
		{
			Vector3F result;
			var uargb = (uint) (argb & 0xFFFFFFFF);
			result.X = ColorByteToLinearFloat[(uargb >> 16) & 255];
			result.Y = ColorByteToLinearFloat[(uargb >> 8) & 255];
            result.Z = ColorByteToLinearFloat[uargb & 255];
			return result;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
        [System.Runtime.TargetedPatchingOptOut("Performance critical to inline this type of method across NGen image boundaries")]
        public static RootedColor FromRayColorToRootedColor(byte ray)
		{
			var compressed = LinearByteToRootedByte[ray];

			RootedColor color;
			color.PackedValue = compressed | (uint)compressed << 8 | (uint)compressed << 16 | (uint)ray << 24;
			return color;
		}

		/// <summary>
		/// Treats the byte as linear and scales it by 1/255 into all three components, with no
		/// curve.
		/// </summary>
		public static Vector3F FromRayColorToLinearVec3(byte ray)
		{
			var rayFloat = ColorByteToPreLinearFloat[ray];
			return new Vector3F(rayFloat);
		}

		/// <summary>
		/// Per-channel maximum on the stored bytes, alpha included.
		/// </summary>
		public static Color Max(Color a, Color b)
		{
			return new Color((int)Math.Max(a.R, b.R),
				(int)Math.Max(a.G, b.G),
				(int)Math.Max(a.B, b.B),
				(int)Math.Max(a.A, b.A));
		}

		/// <summary>
		/// The square root rises with its input, so the larger rooted byte also marks the larger
		/// linear value and comparing encoded bytes gives the per-channel linear maximum.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
        [System.Runtime.TargetedPatchingOptOut("Performance critical to inline this type of method across NGen image boundaries")]
        public static RootedColor Max(RootedColor a, RootedColor b)
		{
			return new RootedColor((int)Math.Max(a.R, b.R),
				(int)Math.Max(a.G, b.G),
				(int)Math.Max(a.B, b.B),
				(int)Math.Max(a.A, b.A));
		}

		/// <summary>
		/// Takes RGB maxima but keeps a's alpha, so argument order matters.
		/// </summary>
		public static Color MaxIgnoreAlpha(Color a, Color b)
		{
			return new Color((int)Math.Max(a.R, b.R),
				(int)Math.Max(a.G, b.G),
				(int)Math.Max(a.B, b.B),
				(int)a.A);
		}

		/// <summary>
		/// As in the Color overload, alpha comes from a alone.
		/// </summary>
		public static RootedColor MaxIgnoreAlpha(RootedColor a, RootedColor b)
		{
			return new RootedColor((int)Math.Max(a.R, b.R),
				(int)Math.Max(a.G, b.G),
				(int)Math.Max(a.B, b.B),
				(int)a.A);
		}


		/// <summary>
		/// Light above 1 bleeds into the other channels: the length of the per-channel excess over
		/// 1 is added with weights 0.5, 0.25, 0.25 to R, G, B before clamping to 0..1. E.g. (1.5,
		/// 1.2, 0.8) has excess (0.5, 0.2, 0), length ≈ 0.539, giving (1.77, 1.33, 0.93), then (1,
		/// 1, 0.93).
		/// </summary>
		public static Vector3F NormalizeWithColorBleed(Vector3F color)
		{
			if(color.X > 1 || color.Y > 1 || color.Z > 1)
			{
				var mcolor_r = color.X - 1.0f;
				if(mcolor_r < 0) mcolor_r = 0.0f;

				var mcolor_g = color.Y - 1.0f;
				if(mcolor_g < 0) mcolor_g = 0.0f;

				var mcolor_b = color.Z - 1.0f;
				if(mcolor_b < 0) mcolor_b = 0.0f;

				var mcolor_corrector = (float) Math.Sqrt((mcolor_r * mcolor_r) + (mcolor_g * mcolor_g) + (mcolor_b * mcolor_b));
				color += new Vector3F(0.5f, 0.25f, 0.25f) * mcolor_corrector;
			}

			return Vector3F.Max(Vector3F.Zero, Vector3F.Min(Vector3F.One, color));
		}

        /// <summary>
        /// Returns (hue, saturation, value); inputs in 0..1 with a nonzero maximum give hue in
        /// 0..1, and black gives hue −1 with saturation 0. E.g. (1, 0.5, 0): chroma 1, red is
        /// largest, hue (0.5−0)/1/6 ≈ 0.083, saturation 1, value 1.
        /// </summary>
        public static Vector3F RgbToHsv(Vector3F rbg)
        {
            var xmin = Math.Min(Math.Min(rbg.X, rbg.Y), rbg.Z);
            var xmax = Math.Max(Math.Max(rbg.X, rbg.Y), rbg.Z);

            float chroma, hue, vcc;
            var v = xmax;

            chroma = xmax - xmin;

            if (xmax != 0)
            {
                vcc = chroma / xmax;

                // The largest channel picks sector offset 0, 2 or 4; on ties the first match wins.
                if (rbg.X == xmax)
                    hue = (rbg.Y - rbg.Z) / chroma;
                else if (rbg.Y == xmax)
                    hue = 2 + (rbg.Z - rbg.X) / chroma;
                else
                    hue = 4 + (rbg.X - rbg.Y) / chroma;

                hue /= 6;

                // A negative hue arises when red is largest and blue exceeds green; adding one
                // full turn brings it into 0..1.
                if (hue < 0)
                    ++hue;
            }
            else
            {
                vcc = 0;
                hue = -1;
            }
            
            return new Vector3F(hue, vcc, v);
        }

        /// <summary>
        /// Inverse of RgbToHsv, with h in turns; e.g. (0.083, 1, 1) gives h·6 = 0.5, sector 0,
        /// fraction 0.5, so p=0, t=0.5 and the result (1, 0.5, 0).
        /// </summary>
        public static Vector3F HsvToRgb(Vector3F hsv)
        {
            var h = hsv.X;
            var s = hsv.Y;
            var v = hsv.Z;

            // if saturation is zero, it's a shade of gray, so just return the gray value
            if (s == 0)
            {
                return new Vector3F(v);
            }
            
            h = h.Wrap(0, 1);

            // Scaling by six makes the integer part pick one of six hue sectors and the fraction
            // the position inside it; sector 5 and any other value outside 0..4 take the default
            // branch.
            h *= 6f;

            int i = (int) h;
            float fractional = h - i;

            // Within a sector one channel sits at v, one at p, the floor, and the third is q,
            // falling, or t, rising.
            float p = v * (1 - s);
            float q = v * (1 - s * fractional);
            float t = v * (1 - s * (1 - fractional));

            float r, g, b;

            switch (i)
            {
                case 0:
                    r = v;
                    g = t;
                    b = p;
                    break;
                case 1:
                    r = q;
                    g = v;
                    b = p;
                    break;
                case 2:
                    r = p;
                    g = v;
                    b = t;
                    break;
                case 3:
                    r = p;
                    g = q;
                    b = v;
                    break;
                case 4:
                    r = t;
                    g = p;
                    b = v;
                    break;
                default:
                    r = v;
                    g = p;
                    b = q;
                    break;
            }

            return new Vector3F(r, g, b);
        }

		/// <summary>
		/// Repacks from PackedValue's layout, R lowest, into the A, R, G, B-from-high layout that
		/// System.Drawing.Color.FromArgb(int) expects.
		/// </summary>
		public static System.Drawing.Color FromXnaColorToDrawingColor(Color cs)
		{
			var packed = cs.PackedValue;
			var r = (uint)(packed) & 255;
			var g = (uint)(packed >> 8) & 255;
			var b = (uint)(packed >> 16) & 255;
			var a = (uint)(packed >> 24);
			return System.Drawing.Color.FromArgb((int)r << 16 | (int)g << 8 | (int)b | ((int)a << 24));
		}

		/// <summary>
		/// ToArgb returns that same A, R, G, B layout, so this reverses FromXnaColorToDrawingColor.
		/// </summary>
		public static Color FromDrawingColorToXnaColor(System.Drawing.Color cs)
		{
			var argb = (uint)cs.ToArgb();
			var r = (byte)((argb >> 16) & 255);
			var g = (byte)((argb >> 8) & 255);
			var b = (byte)(argb & 255);
			var a = (byte)((argb >> 24));
			return new Color(r, g, b, a);
		}

		/// <summary>
		/// Performs the same lookups as FromLinearVec4ToRootedColor: square-root RGB, plain-scaled
		/// alpha, components in 0..1.
		/// </summary>
		public static RootedColor LinearToRootedColor(Vector4F linear)
		{
			var res = RootedColor.Black;

            var r = (uint)(PreLinearFloatToRootedColorByte[(int)(linear.X * 4095.0f)]);
            var g = (uint)(PreLinearFloatToRootedColorByte[(int)(linear.Y * 4095.0f)]) << 8;
            var b = (uint)(PreLinearFloatToRootedColorByte[(int)(linear.Z * 4095.0f)]) << 16;
            var a = (uint)(PreLinearFloatToColorByte[(int)(linear.W * 4095.0f)]) << 24;

            res.PackedValue = r | g | b | a;
			return res;
		}

		/// <summary>
		/// Applies the same bleed as NormalizeWithColorBleed but clamps only the upper bound, so
		/// negative inputs can still index outside the tables; RGB is then square-root encoded and
		/// alpha stored as given.
		/// </summary>
		public static RootedColor NormalizeWithColorBleedFromLinearFloatToRootedColorExplicitAlpha(float r, float g, float b, byte alpha)
		{
			if(r > 1 || g > 1 || b > 1)
			{
				var mr = r - 1.0f;
				if(mr < 0) mr = 0.0f;
				var mg = g - 1.0f;
				if(mg < 0) mg = 0.0f;
				var mb = b - 1.0f;
				if(mb < 0) mb = 0.0f;

				var mcolor_corrector = (float)Math.Sqrt(mr * mr + mg * mg + mb * mb);
				r += 0.5f * mcolor_corrector;
				g += 0.25f * mcolor_corrector;
				b += 0.25f * mcolor_corrector;

				if(r > 1.0f) r = 1.0f;
				if(g > 1.0f) g = 1.0f;
				if(b > 1.0f) b = 1.0f;
			}

			return new RootedColor
			{
				PackedValue = PreLinearFloatToRootedColorByte[(int)(r * 4095.0f)] |
				              (uint)(PreLinearFloatToRootedColorByte[(int)(g * 4095.0f)]) << 8 |
				              (uint)(PreLinearFloatToRootedColorByte[(int)(b * 4095.0f)]) << 16 |
				              (uint)alpha << 24
			};
		}

		/// <summary>
		/// Scales every byte, alpha included, by 1/255 with no sRGB decoding.
		/// </summary>
		public static Vector4F FromColorToVec4Raw(Color color)
		{
			var result = Vector4F.Zero;
			result.X = ColorByteToPreLinearFloat[color.R];
			result.Y = ColorByteToPreLinearFloat[color.G];
			result.Z = ColorByteToPreLinearFloat[color.B];
			result.W = ColorByteToPreLinearFloat[color.A];
			return result;
		}
	}
}
