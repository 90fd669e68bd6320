/*
 * Stores one 512 by 512 grid of floats in a flat row-major array. It can also render that grid
 * into one colour channel of a packed pixel array, normalised between the grid's minimum and
 * maximum.
 */
using System;
using Plukit.Base;

namespace Dornenor.WorldGen.Atlas {
    public sealed class AtlasLayer {
        private readonly float[] _data = new float[AtlasConstants.CellCount];
        
        /// <summary>
        /// The index is y shifted left by 9, OR x, so x=3, y=2 gives 1027. The range checks matter
        /// because an x of 512 or more would spill into the next row instead of failing.
        /// </summary>
        public float this[int x, int y] {
            get {
                if (x < 0 || y < 0 || x >= AtlasConstants.SideLength || y >= AtlasConstants.SideLength) {
                    throw new Exception("index out of range " + x + " " + y);
                }
                return _data[(y << AtlasConstants.SideShift) | x];
            }
            set {
                if (x < 0 || y < 0 || x >= AtlasConstants.SideLength || y >= AtlasConstants.SideLength) {
                    throw new Exception("index out of range " + x + " " + y);
                }
                _data[(y << AtlasConstants.SideShift) | x] = value;
            }
        }

        public void WriteToBitmap(int[] bitmap, int colorChannelShift, float minShift, float maxShift, float gamma) {
            var length = Math.Min(AtlasConstants.CellCount, bitmap.Length);

            var min = _data[0];
            var max = _data[0];
            
            for (var i = 0; i < length; i++) {
                var d = _data[i];
                if (d < min) {
                    min = d;
                }
                if (d > max) {
                    max = d;
                }
            }

            // Both shifts are subtracted, so a positive maxShift lowers the top of the range and
            // pushes values near the maximum past 1 before the clamp.
            min -= minShift;
            max -= maxShift;
            // When min equals max the multiplier is 1, which avoids dividing by zero. Example: a
            // range of 0 to 2 with no shifts gives 0.5, so a sample of 1 maps to 0.5 and, with
            // gamma 1, to colour 127.
            var mult = 1f / ((max == min) ? 1f : (max - min));

            for (var i = 0; i < length; i++) {
                var sample = _data[i];
                sample = (sample - min)*mult;
                sample = ((float)Math.Pow(sample, 1f / gamma)).Clamp(0f, 1f);
                var color = (int)(sample * 255.99999f);
                if (color < 0 || color > 255) {
                    throw new Exception("color out of range " + color);
                }
                // XOR merges this channel into the existing pixel. On a zeroed bitmap it acts like
                // OR, but writing the same channel twice with the same values cancels those bits.
                bitmap[i] ^= color << colorChannelShift;
            }
        }
    }
}
