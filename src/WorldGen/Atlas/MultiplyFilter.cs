/*
 * An atlas filter that multiplies any number of connected input layers cell by cell into one layer
 * stored under its id. It returns false while any input is still missing.
 */
using System;
using System.Collections.Generic;
using Plukit.Base;

namespace Dornenor.WorldGen.Atlas {
	public sealed class MultiplyFilter : AtlasFilter {
		private readonly string _id;
		private readonly List<FilterConnection> _connections = new List<FilterConnection>();

		public MultiplyFilter(string id) {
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

			// All inputs are checked before any work starts, so a partial product is never added.
			foreach (var port in _connections) {
				if (!layers.ContainsKey(port.Filter.OutportName(port.Outport))) {
					return false;
				}
			}

			// Starting from 1.0 means no connections give an all-ones layer and one connection
			// gives a copy; inputs 0.5 and 0.4 give 0.2.
			var ret = new AtlasLayer();

			for (var z = 0; z < 512; z++) {
				for (var x = 0; x < 512; x++) {
					ret[x, z] = 1.0f;
				}
			}

			foreach (var port in _connections) {
				var layer = layers[port.Filter.OutportName(port.Outport)];
				for (var z = 0; z < 512; z++) {
					for (var x = 0; x < 512; x++) {
						ret[x, z] = ret[x, z] * layer[x, z];
					}
				}
			}
			layers.Add(_id, ret);
			return true;
		}

		public override string OutportName(int outport) {
			return OutportNames()[outport - 4];
		}

		public override void Bind(Vector2F offset, long seed) {
		}
	}
}
