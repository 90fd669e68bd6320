/*
 * An atlas filter that multiplies each cell of its single input layer by a fixed amount and stores
 * the result under its id. With no input it stores a fresh layer instead.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Plukit.Base;

namespace Dornenor.WorldGen.Atlas {
	internal sealed class ScaleFilter : AtlasFilter {
		private readonly string _id;
		private readonly float _amount;
		private readonly List<FilterConnection> _connections = new List<FilterConnection>();

		public ScaleFilter(string id, float amount) {
			_id = id;
			_amount = amount;
		}

		public override void Connect(int inport, AtlasFilter filter, int outport) {
			_connections.Add(new FilterConnection(inport, filter, outport));
		}

		public override List<string> OutportNames() {
			return new List<string> { _id };
		}

		public override bool Process(Dictionary<string, AtlasLayer> layers) {
			// Each id can be added to the dictionary only once, so processing the same filter
			// twice into one dictionary throws.
			if (layers.ContainsKey(_id)) {
				throw new Exception("derp");
			}

			AtlasLayer ret;
			if (_connections.Count == 0) {
				ret = new AtlasLayer();
			} else {
				var connection = _connections.Single();
				
				// False means the input is not ready yet and nothing was added.
				if (!layers.ContainsKey(connection.Filter.OutportName(connection.Outport))) {
					return false;
				}
				ret = new AtlasLayer();
				var layer = layers[connection.Filter.OutportName(connection.Outport)];
				for (var z = 0; z < 512; z++) {
					for (var x = 0; x < 512; x++) {
						// For example, an amount of 10 turns 0.3 into 3.
						ret[x, z] = layer[x, z] * _amount;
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
