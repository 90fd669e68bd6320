/*
 * Maps 8-bit colors through a 17×17×17 table of linear samples, interpolating trilinearly in
 * Query. FromImage fills a table from a 289×17 image, and the two Lerp overloads blend tables
 * entry by entry. BuildBaselineImage writes an image in the same layout whose pixels hold their
 * own grid coordinates. Each entry packs three 10-bit channels in bits 0–9, 10–19 and 20–29, and
 * grid point (r, g, b) sits at index r + b*17 + g*289.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using Microsoft.Xna.Framework;
using Plukit.Base;
using Dornenor.Core;

namespace Dornenor.Draw
{
	public sealed class ColorCorrection
	{
		/// <summary>
		/// Holds 4913 entries. The Lerp overloads walk a's length, so b must have at least as many.
		/// </summary>
		private readonly uint[] _lookup;
		
		private ColorCorrection(uint[] buffer)
		{
			_lookup = buffer;
		}

		/// <summary>
		/// Expects red in the low byte, green in the next and blue in the third; the top byte is
		/// ignored and is zero in the result. Each channel's high four bits pick the lower sample
		/// and the next one up, and its low four bits weight them out of 16: red 53 (0x35) uses
		/// samples 3 and 4, weighted 11 and 5. Blending runs along blue, then green, then red,
		/// separately for each packed channel.
		/// </summary>
		public uint Query(uint u)
		{
			var baseRx = u & 0xFF;
			var baseGx = (u >> 8) & 0xFF;
			var baseBx = (u >> 16) & 0xFF;

			var floorIndexR = (baseRx >> 4);
			var ceilIndexR = floorIndexR + 1;
			var blendCeilR = (baseRx & 15);
			var blendFloorR = 16 - blendCeilR;

			var floorIndexGfloor = ((baseGx >> 4)*17*17);
			var floorIndexGceil = (((baseGx >> 4) + 1)*17*17);
			var blendCeilG = (baseGx & 15);
			var blendFloorG = 16 - blendCeilG;

			var floorIndexBfloor = ((baseBx >> 4)*17);
			var floorIndexBceil = (((baseBx >> 4) + 1)*17);
			var blendCeilB = (baseBx & 15);
			var blendFloorB = 16 - blendCeilB;

			var floorFloorFloor = _lookup[floorIndexR + floorIndexGfloor + floorIndexBfloor];
			var floorFloorCeil = _lookup[floorIndexR + floorIndexGfloor + floorIndexBceil];

			var floorCeilFloor = _lookup[floorIndexR + floorIndexGceil + floorIndexBfloor];
			var floorCeilCeil = _lookup[floorIndexR + floorIndexGceil + floorIndexBceil];

			var ceilFloorFloor = _lookup[ceilIndexR + floorIndexGfloor + floorIndexBfloor];
			var ceilFloorCeil = _lookup[ceilIndexR + floorIndexGfloor + floorIndexBceil];

			var ceilCeilFloor = _lookup[ceilIndexR + floorIndexGceil + floorIndexBfloor];
			var ceilCeilCeil = _lookup[ceilIndexR + floorIndexGceil + floorIndexBceil];

			var ffax1 = (floorFloorFloor) & 0x3ff;
			var ffax2 = (floorFloorCeil) & 0x3ff;
			var ffax3 = (floorCeilFloor) & 0x3ff;
			var ffax4 = (floorCeilCeil) & 0x3ff;
			var cfax1 = (ceilFloorFloor) & 0x3ff;
			var cfax2 = (ceilFloorCeil) & 0x3ff;
			var ccax1 = (ceilCeilFloor) & 0x3ff;
			var ccax2 = (ceilCeilCeil) & 0x3ff;

			// The weights sum to 16, so the shift by 4 keeps each result within 10 bits.
			var iffax1 = (ffax1*blendFloorB + ffax2*blendCeilB) >> 4;
			var iffax2 = (ffax3*blendFloorB + ffax4*blendCeilB) >> 4;
			var icfax1 = (cfax1*blendFloorB + cfax2*blendCeilB) >> 4;
			var iccax2 = (ccax1*blendFloorB + ccax2*blendCeilB) >> 4;

			var iiffax1 = (iffax1*blendFloorG + iffax2*blendCeilG) >> 4;
			var iiccax2 = (icfax1*blendFloorG + iccax2*blendCeilG) >> 4;

			var finalax = (iiffax1*blendFloorR + iiccax2*blendCeilR) >> 4;

			var ffay1 = (floorFloorFloor >> (10)) & 0x3ff;
			var ffay2 = (floorFloorCeil >> (10)) & 0x3ff;
			var ffay3 = (floorCeilFloor >> (10)) & 0x3ff;
			var ffay4 = (floorCeilCeil >> (10)) & 0x3ff;
			var cfay1 = (ceilFloorFloor >> (10)) & 0x3ff;
			var cfay2 = (ceilFloorCeil >> (10)) & 0x3ff;
			var ccay1 = (ceilCeilFloor >> (10)) & 0x3ff;
			var ccay2 = (ceilCeilCeil >> (10)) & 0x3ff;

			var iffay1 = (ffay1*blendFloorB + ffay2*blendCeilB) >> 4;
			var iffay2 = (ffay3*blendFloorB + ffay4*blendCeilB) >> 4;
			var icfay1 = (cfay1*blendFloorB + cfay2*blendCeilB) >> 4;
			var iccay2 = (ccay1*blendFloorB + ccay2*blendCeilB) >> 4;

			var iiffay1 = (iffay1*blendFloorG + iffay2*blendCeilG) >> 4;
			var iiccay2 = (icfay1*blendFloorG + iccay2*blendCeilG) >> 4;

			var finalay = (iiffay1*blendFloorR + iiccay2*blendCeilR) >> 4;

			var ffaz1 = (floorFloorFloor >> (10*2)) & 0x3ff;
			var ffaz2 = (floorFloorCeil >> (10*2)) & 0x3ff;
			var ffaz3 = (floorCeilFloor >> (10*2)) & 0x3ff;
			var ffaz4 = (floorCeilCeil >> (10*2)) & 0x3ff;
			var cfaz1 = (ceilFloorFloor >> (10*2)) & 0x3ff;
			var cfaz2 = (ceilFloorCeil >> (10*2)) & 0x3ff;
			var ccaz1 = (ceilCeilFloor >> (10*2)) & 0x3ff;
			var ccaz2 = (ceilCeilCeil >> (10*2)) & 0x3ff;

			var iffaz1 = (ffaz1*blendFloorB + ffaz2*blendCeilB) >> 4;
			var iffaz2 = (ffaz3*blendFloorB + ffaz4*blendCeilB) >> 4;
			var icfaz1 = (cfaz1*blendFloorB + cfaz2*blendCeilB) >> 4;
			var iccaz2 = (ccaz1*blendFloorB + ccaz2*blendCeilB) >> 4;

			var iiffaz1 = (iffaz1*blendFloorG + iffaz2*blendCeilG) >> 4;
			var iiccaz2 = (icfaz1*blendFloorG + iccaz2*blendCeilG) >> 4;

			var finalaz = (iiffaz1*blendFloorR + iiccaz2*blendCeilR) >> 4;

			// Drops the two low bits to go from 10 to 8 bits, so 1023 becomes 255.
			var r = finalax >> (10 - 8);
			var g = finalay >> (10 - 8);
			var b = finalaz >> (10 - 8);
			var result = r | (g << (8)) | (b << (16));

			return result;
		}

		/// <summary>
		/// Disposes the stream and throws unless the image is exactly 289×17. The pixel at row gi,
		/// column c lands at gi*289 + c, so the row is Query's green index, c / 17 its blue index
		/// and c % 17 its red index. Pixels are converted from sRGB to linear and scaled by
		/// 1023.999 with truncation, so 1.0 stores 1023 and 0.5 stores 511.
		/// </summary>
		public static ColorCorrection FromImage(Stream stream)
		{
			using (var input = stream)
			{
				using (var image = BitmapLoader.LoadFromStream(input))
				{
					if (image.Size.Width != 17*17 || image.Size.Height != 17)
					{
						throw new Exception("ColorCorrection references need to be 289x17 pixels in size");
					}
					var lut = new uint[17*17*17];
					var lutI = 0;

					for (var gi = 0; gi < 17; gi++)
					{
						for (var bari = 0; bari < 17*17; bari++)
						{
							var vec4 = ColorMath.FromSrgbColorToLinearVec4(ColorMath.FromDrawingColorToXnaColor(image.GetPixel(bari, gi)));
							var rx = (uint) (vec4.X * 1023.999f);
							var gx = (uint) (vec4.Y * 1023.999f);
							var bx = (uint) (vec4.Z * 1023.999f);
							lut[lutI++] = rx | (gx << 10) | (bx << 20);
						}
					}
					return new ColorCorrection(lut);
				}
			}
		}

		/// <summary>
		/// Works in 20-bit fixed point: the two weights sum to 1048576 (2^20), so f = 1 reproduces
		/// b exactly and f = 0.5 averages each channel, rounding down. With f between 0 and 1, 1023
		/// * 2^20 stays under 2^30, so the uint products fit.
		/// </summary>
		public static ColorCorrection Lerp(ColorCorrection a, ColorCorrection b, float f)
		{
			var revMax = (uint) (f*1048576f);
			var revX = 1048576 - revMax;
			var size = a._lookup.Length;
			var newLut = new uint[size];
			for (var i = 0; i < size; i++)
			{
				var adot = a._lookup[i];
				var bdot = b._lookup[i];
				var ax1 = (adot) & 0x3ff;
				var ay1 = (adot >> 10) & 0x3ff;
				var az1 = (adot >> 20) & 0x3ff;
				var ax2 = (bdot) & 0x3ff;
				var ay2 = (bdot >> 10) & 0x3ff;
				var az2 = (bdot >> 20) & 0x3ff;
				var newX = (ax1*revX + ax2*revMax) >> 20;
				var newY = (ay1*revX + ay2*revMax) >> 20;
				var newZ = (az1*revX + az2*revMax) >> 20;
				newLut[i] = newX | (newY << 10) | (newZ << 20);
			}
			return new ColorCorrection(newLut);
		}

		/// <summary>
		/// Saves ColorCorrection_baseline.png to the current directory in the layout FromImage
		/// reads. The loop variable named blue picks the row and goes to Y, green picks the block
		/// of 17 columns and goes to Z, and red picks the column within the block and goes to X.
		/// Each value is its grid step divided by 16, converted to sRGB.
		/// </summary>
		public static void BuildBaselineImage()
		{
			var bitmap = new Bitmap(17*17, 17);
			for (var blue = 0; blue < 17; blue++)
			{
				for (var green = 0; green < 17; green++)
				{
					for (var red = 0; red < 17; red++)
					{
						var vec3 = new Vector3F(red/16f, blue/16f, green/16f);
						var color =  ColorMath.FromLinearVec4ToSrgbColor(vec3.ToVector4F(1f));
						bitmap.SetPixel(red + (green*17), blue, ColorMath.FromXnaColorToDrawingColor(color));
					}
				}
			}
			bitmap.Save("ColorCorrection_baseline.png", ImageFormat.Png);
		}

		/// <summary>
		/// Writes steps new tables into result, starting at resultOffset, stepping from a to b and
		/// unpacking each source entry once for all steps. steps must be at least 2, since steps -
		/// 1 is the divisor. For 32 steps revStep is 33825, so the last table weights b by 1048575
		/// and a by 1.
		/// </summary>
		public static void Lerp(ColorCorrection a, ColorCorrection b, int steps, Wrapper<ColorCorrection>[] result, int resultOffset)
		{
			var revStep = 1048576/(steps - 1);
			var size = a._lookup.Length;
			for(var i = 0; i < steps; i++)
                result[resultOffset + i] = new Wrapper<ColorCorrection>(new ColorCorrection(new uint[size]));
			for (var i = 0; i < size; i++)
			{
				var adot = a._lookup[i];
				var bdot = b._lookup[i];
				var ax1 = (adot) & 0x3ff;
				var ay1 = (adot >> 10) & 0x3ff;
				var az1 = (adot >> 20) & 0x3ff;
				var ax2 = (bdot) & 0x3ff;
				var ay2 = (bdot >> 10) & 0x3ff;
				var az2 = (bdot >> 20) & 0x3ff;
			    for (var j = 0; j < steps; j++)
			    {
			        var lut = result[resultOffset + j].Value._lookup;
			        var revMax = (uint) (j*revStep);
			        var revX = 1048576 - revMax;
			        var newX = (ax1 * revX + ax2 * revMax) >> 20;
			        var newY = (ay1 * revX + ay2 * revMax) >> 20;
			        var newZ = (az1 * revX + az2 * revMax) >> 20;
			        lut[i] = newX | (newY << 10) | (newZ << 20);
			    }
			}
		}
	}
}
