/*
 * An atlas filter that rounds each cell of its single input layer to a whole number and stores the
 * result under its id. With no input it stores a fresh layer instead.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Plukit.Base;

namespace Dornenor.WorldGen.Atlas {
	internal sealed class RoundFilter : AtlasFilter {
		private readonly string _id;
		private readonly List<FilterConnection> _connections = new List<FilterConnection>();

		public RoundFilter(string id) {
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
			if (_connections.Count == 0) {
				ret = new AtlasLayer();
			} else {
				// Single throws when there is more than one connection.
				var connection = _connections.Single();
				
				// Returns false until the input layer has been produced, so a caller can try again
				// later.
				if (!layers.ContainsKey(connection.Filter.OutportName(connection.Outport))) {
					return false;
				}
				ret = new AtlasLayer();
				var layer = layers[connection.Filter.OutportName(connection.Outport)];
				for (var z = 0; z < 512; z++) {
					for (var x = 0; x < 512; x++) {
						// Math.Round rounds midpoints to even by default, so 2.5 becomes 2 and 3.5
						// becomes 4.
						ret[x, z] = (float)Math.Round(layer[x, z]);
					}
				}
			}
			layers.Add(_id, ret);
			return true;
		}

		public override string OutportName(int outport) {
			return OutportNames()[outport - 1];
		}

		public override void Bind(Vector2F offset, long seed) {
		}
	}
}
