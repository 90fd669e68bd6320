/*
 * An atlas filter that blends two 512x512 input layers cell by cell, using a third layer clamped
 * to 0..1 as the weight, and stores the result under its id. Process reports false until every
 * input layer exists in the shared dictionary. It adds its own layer only once it can finish.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Plukit.Base;

namespace Dornenor.WorldGen.Atlas {
	internal sealed class LerpFilter : AtlasFilter {
		private readonly string _id;
		private readonly List<FilterConnection> _connections = new List<FilterConnection>();

		public LerpFilter(string id) {
			_id = id;
		}

		public override void Connect(int inport, AtlasFilter filter, int outport) {
			_connections.Add(new FilterConnection(inport, filter, outport));
		}

		public override List<string> OutportNames() {
			return new List<string> { _id };
		}

		public override bool Process(Dictionary<string, AtlasLayer> layers) {
			if (layers.ContainsKey(_id)) {
				throw new Exception("derp");
			}

			AtlasLayer ret;
			// Any connection count other than three yields a fresh layer with no blending.
			if (_connections.Count != 3) {
				ret = new AtlasLayer();
			} else {
				var a = GetConnection(0);
				var b = GetConnection(1);
				var interp = GetConnection(3);

				if (!layers.ContainsKey(a.Filter.OutportName(a.Outport))) {
					return false;
				}

				if (!layers.ContainsKey(b.Filter.OutportName(b.Outport))) {
					return false;
				}

				if (!layers.ContainsKey(interp.Filter.OutportName(interp.Outport))) {
					return false;
				}

				ret = new AtlasLayer();
				var layera = layers[a.Filter.OutportName(a.Outport)];
				var layerb = layers[b.Filter.OutportName(b.Outport)];
				var i = layers[interp.Filter.OutportName(interp.Outport)];

				for (var z = 0; z < 512; z++) {
					for (var x = 0; x < 512; x++) {
						var a1 = layera[x, z];
						var b1 = layerb[x, z];
						// Weight 0 gives a and weight 1 gives b; a 2, b 6 and weight 0.25 give 1.5
						// + 1.5 = 3, while a weight of 1.7 clamps to 1 and gives 6.
						var interp1 = Extensions.Clamp(i[x, z], 0, 1.0f);
						ret[x, z] = a1 * (1.0f - interp1) + (b1 * interp1);
					}
				}
			}
			layers.Add(_id, ret);
			return true;
		}

		private FilterConnection GetConnection(int port) {
			return _connections.FirstOrDefault(x => x.Inport == port);
		}

		public override string OutportName(int outport) {
			return OutportNames()[outport - 2];
		}

		public override void Bind(Vector2F offset, long seed) {
		}
	}
}
