/*
 * Bilinearly interpolates four corner values over an 8-unit cell whose origin is the stored
 * offset, as an equatable value type.
 */
using System;

namespace Dornenor.WorldGen.Atlas {
	public struct Parameter : IEquatable<Parameter> {
		private readonly float _a;
		private readonly float _b;
		private readonly float _c;
		private readonly float _d;
		private readonly int _xOffset;
		private readonly int _zOffset;

		public Parameter(int x, int z, float a, float b, float c, float d) {
			_xOffset = x;
			_zOffset = z;
			_a = a;
			_b = b;
			_c = c;
			_d = d;
		}

		public float Get(int x, int z) {
			var fx = (x - _xOffset) / 8f;
			var fz = (z - _zOffset) / 8f;

			var x0 = (1.0f - fx);
			var y0 = (1.0f - fz);

			// a sits at the origin, b at x+8, c at z+8 and d at both; with a 0, b 8, c 0, d 8, the
			// point four units along x gives 4, and points outside the cell extrapolate.
			var result = (_a * x0 + _b * fx) * y0 + (_c * x0 + _d * fx) * fz;

			return result;
		}

		public bool Equals(Parameter other) {
			return _xOffset == other._xOffset && _zOffset == other._zOffset && _a == other._a && _b == other._b && _c == other._c && _d == other._d;
		}
	}
}
