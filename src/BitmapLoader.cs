/*
 * Turns an encoded image from a stream or file into a System.Drawing Bitmap. The image is decoded
 * to bytes with Texture2D.TextureDataFromStreamEXT, and those bytes are reordered and copied into
 * the locked bitmap memory.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Xna.Framework.Graphics;

namespace Dornenor {
	public class BitmapLoader {

		public static Bitmap LoadFromStream(Stream stream) {
			int width;
			int height;
			byte[] pixels;
			Texture2D.TextureDataFromStreamEXT(stream, out width, out height, out pixels, -1, -1, false);

			var bitmap = new Bitmap(width, height);
			BitmapData data = bitmap.LockBits(new Rectangle(0, 0, bitmap.Width, bitmap.Height), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
			// The copy below treats pixels as tightly packed rows of width*4 bytes.
			if (data.Stride != width * 4) {
				throw new Exception("Only bitmaps with 32bit pixels and unpadded stride supported");
			}
			int bytes = data.Stride * bitmap.Height;
			IntPtr scan0 = data.Scan0;
			// Swaps bytes 0 and 2 of each pixel, matching Format32bppArgb's in-memory B,G,R,A
			// order.
			for (int i = 0; i < bytes; i += 4) {
				var temp = pixels[i];
				pixels[i] = pixels[i + 2];
				pixels[i + 2] = temp;
			}
			Marshal.Copy(pixels, 0, scan0, bytes);
			bitmap.UnlockBits(data);
			return bitmap;
		}

		public static Bitmap LoadFromFile(string file) {
			// FileMode.Open fails on a missing file.
			using (var fileStream = File.Open(file, FileMode.Open)) {
				return LoadFromStream(fileStream);
			}
		}
	}
}
