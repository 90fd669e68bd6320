/*
 * Marks local highs in a single input layer. Each output cell is the count, 0 to 8, of neighbours
 * in its 3 by 3 block whose value is strictly lower than the cell. Unwired it produces zeros, and
 * more than one wire makes Single throw.
 */
using System.Collections.Generic;
using System.Linq;
using Plukit.Base;

namespace Dornenor.WorldGen.Atlas {
    sealed class EdgeDetectFilter : AtlasFilter {
        private readonly string _id;
        private readonly List<FilterConnection> _connections = new List<FilterConnection>();

        public EdgeDetectFilter(string id) {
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
                throw new System.Exception("derp");
            }
            AtlasLayer result;
            if (_connections.Count == 0) {
                result = new AtlasLayer();
            } else {
                var connection = _connections.Single();
                if (!layers.ContainsKey(connection.Filter.OutportName(connection.Outport))) {
                    return false;
                }
                result = new AtlasLayer();

                var other = layers[connection.Filter.OutportName(connection.Outport)];

                for (var y = 0; y < AtlasConstants.SideLength; y++) {
                    // Neighbours past the border are clamped onto the edge itself, so some border
                    // samples are the centre, which never counts as lower. A border peak therefore
                    // scores at most 6, and a corner peak at most 5.
                    var downY = y + 1;
                    if (downY == AtlasConstants.SideLength) downY = y;

                    var upY = y - 1;
                    if (upY < 0) upY = 0;
                    
                    for (var x = 0; x < AtlasConstants.SideLength; x++) {
                        var center = other[x, y];
                        var rightX = x + 1;
                        if (rightX == AtlasConstants.SideLength) rightX = x;

                        var leftX = x - 1;
                        if (leftX < 0) leftX = 0;

                        // This counts neighbours below the centre: a strict peak scores 8, while a
                        // flat area and a pit both score 0.
                        var higher = 0;
                        if (other[rightX, y] < center)
                            ++higher;
                        if (other[leftX, y] < center)
                            ++higher;
                        if (other[x, downY] < center)
                            ++higher;
                        if (other[rightX, downY] < center)
                            ++higher;
                        if (other[leftX, downY] < center)
                            ++higher;
                        if (other[x, upY] < center)
                            ++higher;
                        if (other[rightX, upY] < center)
                            ++higher;
                        if (other[leftX, upY] < center)
                            ++higher;
                        // The count is stored as a float, so downstream filters treat it like any
                        // other layer.
                        result[x, y] = higher;

                    }

                }

            }

            layers.Add(_id, result);
            return true;
        }

        public override string OutportName(int outport) {
            // Outports are numbered from 1 here: outport 1 names the only output.
            return OutportNames()[outport - 1];
        }

        public override void Bind(Vector2F offset, long seed) {
        }
    }
}
