/*
 * An atlas filter that blurs its single input layer with a 3x3 average and stores the result under
 * its id. With no input it stores a fresh layer instead.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Plukit.Base;

namespace Dornenor.WorldGen.Atlas {
	internal sealed class SmoothFilter : AtlasFilter {
		private readonly string _id;
		private readonly List<FilterConnection> _connections = new List<FilterConnection>();
		public SmoothFilter(string id) {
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
				
				if (!layers.ContainsKey(connection.Filter.OutportName(connection.Outport))) {
					return false;
				}
				ret = new AtlasLayer();
				var layer = layers[connection.Filter.OutportName(connection.Outport)];
				for (var z = 0; z < 512; z++) {
					// Neighbours past an edge are clamped back onto the edge row or column, so
					// border cells reuse themselves: at corner (0,0) that cell counts four times,
					// (1,0) and (0,1) twice and (1,1) once.
					var upper = z + 1;
					if (upper == 512) {
						upper = z;
					}
					var lower = z - 1;
					if (lower < 0) {
						lower = 0;
					}
					for (var x = 0; x < 512; x++) {
						var rightSide = x + 1;
						if (rightSide == 512) {
							rightSide = x;
						}
						var leftSide = x - 1;
						if (leftSide < 0) {
							leftSide = 0;
						}
						var val = layer[x, z];
						var val00 = layer[rightSide, z];
						var val01 = layer[leftSide, z];
						var val10 = layer[x, upper];
						var val11 = layer[rightSide, upper];
						var val12 = layer[leftSide, upper];
						var val20 = layer[x, lower];
						var val21 = layer[rightSide, lower];
						var val22 = layer[leftSide, lower];
						
						// Nine samples divided by 9 keep a uniform layer unchanged, edges
						// included.
						ret[x, z] = (val + val00 + val01 + val10 + val11 + val12 + val20 + val21 + val22) / 9;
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
