// Stands in for the Simplex noise library (namespace Simplex: Noise, NoiseSource) that world
// generation, tile placement and the universe renderer call. Written from those callers: an own
// implementation of the standard simplex noise algorithm (skewed simplex grid, hashed gradients,
// radial falloff per corner) in one, two and three dimensions, with output in [-1, 1].
using System;

namespace Simplex
{
	/// <summary>
	/// The gradient lattice behind every noise value: a shuffled table of 0..255, stored twice so
	/// that a corner hash can index past 255 without wrapping. Two tables built from the same
	/// sequence give the same noise everywhere.
	/// </summary>
	internal sealed class NoiseLattice
	{
		private const double F2 = 0.36602540378443864676; // (sqrt(3) - 1) / 2
		private const double G2 = 0.21132486540518711775; // (3 - sqrt(3)) / 6
		private const double F3 = 1.0 / 3.0;
		private const double G3 = 1.0 / 6.0;

		// Scales that bring the sum of the corner contributions to [-1, 1].
		private const double Scale1 = 0.395;
		private const double Scale2 = 70.0;
		private const double Scale3 = 76.0;

		// The twelve edge midpoints of a cube: the 3D gradients. Their first two components give
		// the 2D gradients (a hash picks one of the first eight, all non-zero in x or y).
		private static readonly sbyte[] Gradients3 =
		{
			1, 1, 0, -1, 1, 0, 1, -1, 0, -1, -1, 0,
			1, 0, 1, -1, 0, 1, 1, 0, -1, -1, 0, -1,
			0, 1, 1, 0, -1, 1, 0, 1, -1, 0, -1, -1
		};

		private static readonly sbyte[] Gradients2 =
		{
			1, 1, -1, 1, 1, -1, -1, -1,
			1, 0, -1, 0, 0, 1, 0, -1
		};

		private readonly byte[] _perm = new byte[512];
		private readonly byte[] _perm12 = new byte[512];

		/// <summary>The lattice the static <see cref="Noise"/> uses: shuffled with a fixed
		/// generator, so it is the same on every run and every machine.</summary>
		public static readonly NoiseLattice Default = CreateDefault();

		/// <summary>Shuffles 0..255 (Fisher-Yates); <paramref name="nextBelow"/>(n) returns a value in
		/// [0, n).</summary>
		public NoiseLattice(Func<int, int> nextBelow)
		{
			var table = new byte[256];
			for (var i = 0; i < 256; i++)
				table[i] = (byte)i;
			for (var i = 255; i > 0; i--)
			{
				var j = nextBelow(i + 1);
				var swap = table[i];
				table[i] = table[j];
				table[j] = swap;
			}
			for (var i = 0; i < 512; i++)
			{
				_perm[i] = table[i & 255];
				_perm12[i] = (byte)(_perm[i] % 12);
			}
		}

		private static NoiseLattice CreateDefault()
		{
			// xorshift32 from a fixed seed: independent of System.Random's implementation.
			uint state = 0x9E3779B9u;
			return new NoiseLattice(n =>
			{
				state ^= state << 13;
				state ^= state >> 17;
				state ^= state << 5;
				return (int)(state % (uint)n);
			});
		}

		private static int FastFloor(double value)
		{
			var truncated = (int)value;
			return value < truncated ? truncated - 1 : truncated;
		}

		private static double Clamp(double value)
		{
			return value < -1.0 ? -1.0 : value > 1.0 ? 1.0 : value;
		}

		/// <summary>1D simplex noise: two corners on the integer line.</summary>
		public double Sample(double x)
		{
			var i0 = FastFloor(x);
			var x0 = x - i0;
			var x1 = x0 - 1.0;
			return Clamp(Scale1 * (Corner1(_perm[i0 & 255], x0) + Corner1(_perm[(i0 + 1) & 255], x1)));
		}

		private static double Corner1(int hash, double x)
		{
			var t = 1.0 - x * x;
			t *= t;
			var h = hash & 15;
			double gradient = 1 + (h & 7);
			if ((h & 8) != 0)
				gradient = -gradient;
			return t * t * gradient * x;
		}

		/// <summary>2D simplex noise: the three corners of the skewed-grid triangle holding the
		/// point.</summary>
		public double Sample(double x, double y)
		{
			var s = (x + y) * F2;
			var i = FastFloor(x + s);
			var j = FastFloor(y + s);
			var t = (i + j) * G2;
			var x0 = x - (i - t);
			var y0 = y - (j - t);
			// Which triangle of the skewed square: lower (x step first) or upper (y step first).
			int i1, j1;
			if (x0 > y0)
			{
				i1 = 1;
				j1 = 0;
			}
			else
			{
				i1 = 0;
				j1 = 1;
			}
			var x1 = x0 - i1 + G2;
			var y1 = y0 - j1 + G2;
			var x2 = x0 - 1.0 + 2.0 * G2;
			var y2 = y0 - 1.0 + 2.0 * G2;
			var ii = i & 255;
			var jj = j & 255;
			var n = Corner2(_perm[ii + _perm[jj]], x0, y0)
				+ Corner2(_perm[ii + i1 + _perm[jj + j1]], x1, y1)
				+ Corner2(_perm[ii + 1 + _perm[jj + 1]], x2, y2);
			return Clamp(Scale2 * n);
		}

		private static double Corner2(int hash, double x, double y)
		{
			var t = 0.5 - x * x - y * y;
			if (t <= 0.0)
				return 0.0;
			var g = (hash & 7) * 2;
			t *= t;
			return t * t * (Gradients2[g] * x + Gradients2[g + 1] * y);
		}

		/// <summary>3D simplex noise: the four corners of the skewed-grid tetrahedron holding the
		/// point.</summary>
		public double Sample(double x, double y, double z)
		{
			var s = (x + y + z) * F3;
			var i = FastFloor(x + s);
			var j = FastFloor(y + s);
			var k = FastFloor(z + s);
			var t = (i + j + k) * G3;
			var x0 = x - (i - t);
			var y0 = y - (j - t);
			var z0 = z - (k - t);
			// The order of the offsets picks one of the six tetrahedra of the skewed cube.
			int i1, j1, k1, i2, j2, k2;
			if (x0 >= y0)
			{
				if (y0 >= z0)
				{
					i1 = 1; j1 = 0; k1 = 0; i2 = 1; j2 = 1; k2 = 0;
				}
				else if (x0 >= z0)
				{
					i1 = 1; j1 = 0; k1 = 0; i2 = 1; j2 = 0; k2 = 1;
				}
				else
				{
					i1 = 0; j1 = 0; k1 = 1; i2 = 1; j2 = 0; k2 = 1;
				}
			}
			else
			{
				if (y0 < z0)
				{
					i1 = 0; j1 = 0; k1 = 1; i2 = 0; j2 = 1; k2 = 1;
				}
				else if (x0 < z0)
				{
					i1 = 0; j1 = 1; k1 = 0; i2 = 0; j2 = 1; k2 = 1;
				}
				else
				{
					i1 = 0; j1 = 1; k1 = 0; i2 = 1; j2 = 1; k2 = 0;
				}
			}
			var x1 = x0 - i1 + G3;
			var y1 = y0 - j1 + G3;
			var z1 = z0 - k1 + G3;
			var x2 = x0 - i2 + 2.0 * G3;
			var y2 = y0 - j2 + 2.0 * G3;
			var z2 = z0 - k2 + 2.0 * G3;
			var x3 = x0 - 1.0 + 3.0 * G3;
			var y3 = y0 - 1.0 + 3.0 * G3;
			var z3 = z0 - 1.0 + 3.0 * G3;
			var ii = i & 255;
			var jj = j & 255;
			var kk = k & 255;
			var n = Corner3(_perm12[ii + _perm[jj + _perm[kk]]], x0, y0, z0)
				+ Corner3(_perm12[ii + i1 + _perm[jj + j1 + _perm[kk + k1]]], x1, y1, z1)
				+ Corner3(_perm12[ii + i2 + _perm[jj + j2 + _perm[kk + k2]]], x2, y2, z2)
				+ Corner3(_perm12[ii + 1 + _perm[jj + 1 + _perm[kk + 1]]], x3, y3, z3);
			return Clamp(Scale3 * n);
		}

		private static double Corner3(int gradient, double x, double y, double z)
		{
			// A falloff radius of 0.5 keeps each corner's reach inside the simplices around it,
			// so the sum has no seams.
			var t = 0.5 - x * x - y * y - z * z;
			if (t <= 0.0)
				return 0.0;
			var g = gradient * 3;
			t *= t;
			return t * t * (Gradients3[g] * x + Gradients3[g + 1] * y + Gradients3[g + 2] * z);
		}
	}

	/// <summary>
	/// Simplex noise on the fixed default lattice: the same input always gives the same value in
	/// [-1, 1], varying smoothly with the input at a feature size of about one unit.
	/// </summary>
	public static class Noise
	{
		public static float Generate(double x)
		{
			return (float)NoiseLattice.Default.Sample(x);
		}

		public static float Generate(float x, float y)
		{
			return (float)NoiseLattice.Default.Sample(x, y);
		}

		public static float Generate(float x, float y, float z)
		{
			return (float)NoiseLattice.Default.Sample(x, y, z);
		}
	}

	/// <summary>
	/// A configured noise field: a lattice (shuffled from a <see cref="Random"/>, or the default
	/// one), an offset added to every sample position, and octaves summed as fractal noise. Each
	/// octave doubles the frequency and halves the weight; the sum is divided by the total weight,
	/// so the result stays within [-amplitude, amplitude].
	/// </summary>
	public sealed class NoiseSource
	{
		private readonly NoiseLattice _lattice;
		private readonly double _offsetX;
		private readonly double _offsetY;
		private readonly double _offsetZ;
		private readonly double _amplitude;
		private readonly double _frequency;
		private readonly int _octaves;

		/// <summary>A noise field of its own, seeded by <paramref name="random"/>: one octave,
		/// amplitude 1, frequency 1, no offset.</summary>
		public NoiseSource(Random random)
		{
			if (random == null)
				throw new ArgumentNullException("random");
			_lattice = new NoiseLattice(random.Next);
			_amplitude = 1.0;
			_frequency = 1.0;
			_octaves = 1;
		}

		/// <summary>Fractal noise on the default lattice, seeded by where it starts: the offset is
		/// added to the position before the frequency scales it.</summary>
		public NoiseSource(double offsetX, double offsetY, double offsetZ, float amplitude, float frequency, int octaves)
		{
			if (octaves < 1)
				throw new ArgumentOutOfRangeException("octaves", octaves, "At least one octave is needed.");
			_lattice = NoiseLattice.Default;
			_offsetX = offsetX;
			_offsetY = offsetY;
			_offsetZ = offsetZ;
			_amplitude = amplitude;
			_frequency = frequency;
			_octaves = octaves;
		}

		public float Generate(float x, float y)
		{
			var px = x + _offsetX;
			var py = y + _offsetY;
			var frequency = _frequency;
			var weight = 1.0;
			var sum = 0.0;
			var totalWeight = 0.0;
			for (var octave = 0; octave < _octaves; octave++)
			{
				sum += weight * _lattice.Sample(px * frequency, py * frequency);
				totalWeight += weight;
				frequency *= 2.0;
				weight *= 0.5;
			}
			return (float)(_amplitude * sum / totalWeight);
		}

		public float Generate(float x, float y, float z)
		{
			var px = x + _offsetX;
			var py = y + _offsetY;
			var pz = z + _offsetZ;
			var frequency = _frequency;
			var weight = 1.0;
			var sum = 0.0;
			var totalWeight = 0.0;
			for (var octave = 0; octave < _octaves; octave++)
			{
				sum += weight * _lattice.Sample(px * frequency, py * frequency, pz * frequency);
				totalWeight += weight;
				frequency *= 2.0;
				weight *= 0.5;
			}
			return (float)(_amplitude * sum / totalWeight);
		}
	}
}
