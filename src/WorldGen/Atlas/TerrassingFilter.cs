/*
 * An atlas filter that quantizes a data layer into flat steps, cell by cell, with the step height
 * read from a second rate layer. It stores the result under its id. It needs exactly two
 * connections, and it takes data and rate in the order they were connected, not by inport.
 */
using System;
using System.Collections.Generic;
using Plukit.Base;

namespace Dornenor.WorldGen.Atlas {
	internal sealed class TerrassingFilter : AtlasFilter {
		private readonly string _id;
		private readonly List<FilterConnection> _connections = new List<FilterConnection>();

		public TerrassingFilter(string id) {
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
			// Any other connection count yields a fresh layer with no stepping.
			if (_connections.Count != 2) {
				ret = new AtlasLayer();
			} else {
				var connectionData = _connections[0];
				var connectionRate = _connections[1];
				
				if (!layers.ContainsKey(connectionData.Filter.OutportName(connectionData.Outport))) {
					return false;
				}
				if (!layers.ContainsKey(connectionRate.Filter.OutportName(connectionRate.Outport))) {
					return false;
				}

				ret = new AtlasLayer();
				var layerData = layers[connectionData.Filter.OutportName(connectionData.Outport)];
				var layerRate = layers[connectionRate.Filter.OutportName(connectionRate.Outport)];

				for (var z = 0; z < 512; z++) {
					for (var x = 0; x < 512; x++) {
						// Adding 10000 before flooring and subtracting it after aligns the steps
						// to multiples of the rate counted from -10000; data 7.3 with rate 2 gives
						// floor(10007.3 / 2) = 5003, times 2 = 10006, minus 10000 = 6.
						var data = layerData[x, z] + 10000d;
						var rate = layerRate[x, z];
						ret[x, z] = (float)(Math.Floor(data / rate) * rate - 10000);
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
