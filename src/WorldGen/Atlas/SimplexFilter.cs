/*
 * An atlas source filter that fills a 512x512 layer from a NoiseSource. The source is built from
 * its amplitude, frequency and octave count and from a position set by Bind. It takes no inputs,
 * so Process completes whenever its id is free.
 */
using System;
using System.Collections.Generic;
using Plukit.Base;
using Simplex;

namespace Dornenor.WorldGen.Atlas {
	internal sealed class SimplexFilter : AtlasFilter {
		private readonly string _id;
		private readonly float _frequency;
		private readonly float _amplitude;
		private readonly int _octaves;
		private long _seed;
		private Vector2F _offset;

		public SimplexFilter(string id, float frequency, float amplitude, int octaves) {
			_id = id;
			_frequency = frequency;
			_amplitude = amplitude;
			_octaves = octaves;
		}

		public override void Bind(Vector2F offset, long seed) {
			// Bind must come before Process; the offset is multiplied by 512, the number of cells
			// Process fills per axis.
			_offset = offset * 512f;
			_seed = seed;
		}

		public override void Connect(int inport, AtlasFilter filter, int output) {
		}

		public override List<string> OutportNames() {
			return new List<string> { _id };
		}

		public override bool Process(Dictionary<string, AtlasLayer> layers) {
			if (layers.ContainsKey(_id)) {
				throw new Exception("derp");
			}
			var ret = new AtlasLayer();
			var noise = new NoiseSource(_offset.X, _offset.Y, _offset.X, _amplitude, _frequency, _octaves);
			for (var z = 0; z < 512; z++) {
				for (var x = 0; x < 512; x++) {
					ret[x, z] = noise.Generate(x, z);
				}
			}
			layers.Add(_id, ret);
			return true;
		}

		public override string OutportName(int outport) {
			// Outports are indexed from zero here, so only 0 names the id.
			return OutportNames()[outport];
		}
	}
}
