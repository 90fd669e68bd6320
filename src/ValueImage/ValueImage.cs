/*
 * Decodes a bitmap into a row-major ARGB array and samples it at normalized coordinates, using
 * bilinear filtering in linear color space.
 */
using System;
using System.IO;
using Plukit.Base;
using Dornenor.Core;

namespace Dornenor.ValueImage {
	public sealed class ValueImage {
		private readonly int[] _buffer;
		private readonly int _width;
		private readonly int _height;

		public ValueImage(Stream stream) {
			using (var decompress = BitmapLoader.LoadFromStream(stream)) {
				_width = decompress.Width;
				_height = decompress.Height;
				_buffer = new int[_width * _height];
				for (var y = 0; y < _height; y++) {
					for (var x = 0; x < _width; x++) {
						_buffer[x + y * _width] = decompress.GetPixel(x, y).ToArgb();
					}
				}
			}
			// The stream passed in is disposed here, so callers must not reuse it.
			stream.Dispose();
		}

		public Vector3F ReadBlxwyc(float x, float y) {
			try {
				// Coordinates are scaled by the image size. Horizontal neighbours go through Wrap,
				// while rows are clamped: with height 4 and y = 1.0, fy = 4 and fy + 1 both clamp
				// to row 3, and the vertical weight is 0.
				var rx = x * _width;
				var ry = y * _height;
				var fx = (int)Math.Floor(rx);
				var fy = (int)Math.Floor(ry);

				var ah = ColorMath.FromSrgbArgbToLinearVec3F(_buffer[fx.Wrap(0, _width) + fy.Clamp(0, _height - 1) * _width]);
				var bh = ColorMath.FromSrgbArgbToLinearVec3F(_buffer[(fx + 1).Wrap(0, _width) + fy.Clamp(0, _height - 1) * _width]);
                var al = ColorMath.FromSrgbArgbToLinearVec3F(_buffer[fx.Wrap(0, _width) + (fy + 1).Clamp(0, _height - 1) * _width]);
				var bl = ColorMath.FromSrgbArgbToLinearVec3F(_buffer[(fx + 1).Wrap(0, _width) + (fy + 1).Clamp(0, _height - 1) * _width]);
				return Vector3F.Lerp(Vector3F.Lerp(ah, bh, rx - fx), Vector3F.Lerp(al, bl, rx - fx), ry - fy);
			} catch (Exception e) {
				throw new Exception("Trouble reading ValueImage x:" + x + " y:" + y + " _width:" + _width + " _height:" + _height, e);
			}
		}
	}
}
