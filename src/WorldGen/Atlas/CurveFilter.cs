/*
 * Reshapes a single input layer through a named curve. Each value is mapped from the range minus
 * scale to plus scale onto 0..1, passed through the curve, and mapped back. With no wire it
 * produces an all-zero layer.
 */
using System.Collections.Generic;
using System.Linq;
using Plukit.Base;
using Dornenor.Curves;

namespace Dornenor.WorldGen.Atlas {
    sealed class CurveFilter : AtlasFilter {
        private readonly Curve _curve;
        private readonly string _id;
        private readonly float _scale;
        private readonly List<FilterConnection> _connections = new List<FilterConnection>();

        public CurveFilter(string id, Curve curve, float scale) {
            _id = id;
            _curve = curve;
            _scale = scale;
        }

        public override void Connect(int inport, AtlasFilter filter, int outport) {
            _connections.Add(new FilterConnection(inport, filter, outport));
        }

        public override List<string> OutportNames() {
            return new List<string> { _id };
        }

        public override bool Process(Dictionary<string, AtlasLayer> layers) {
            if (layers.ContainsKey(_id)) {
                throw new System.Exception("derp");
            }
            AtlasLayer result;
            if (_connections.Count == 0) {
                result = new AtlasLayer();
            } else {
                // Single throws if more than one wire was connected.
                var connection = _connections.Single();
                if (!layers.ContainsKey(connection.Filter.OutportName(connection.Outport))) {
                    return false;
                }
                result = new AtlasLayer();

                var other = layers[connection.Filter.OutportName(connection.Outport)];
                for (var y = 0; y < AtlasConstants.SideLength; y++) {
                    for (var x = 0; x < AtlasConstants.SideLength; x++) {
                        // Example with scale 2 and input 1: 1/2 = 0.5, and 0.5*0.5+0.5 = 0.75 goes
                        // to Forward. If Forward returned 0.75, the result would be (0.75*2-1)*2 =
                        // 1. Inputs beyond plus or minus scale are passed through Clamp to 0..1
                        // before the lookup.
                        result[x, y] = (_curve.Forward(((other[x, y] / _scale) * 0.5f + 0.5f).Clamp(0f, 1f)) * 2f - 1f) * _scale;
                    }
                }
            }

            layers.Add(_id, result);
            return true;
        }

        public override string OutportName(int outport) {
            return OutportNames()[outport - 1];
        }

        public override void Bind(Vector2F offset, long seed) {
        }
    }
}
