/*
 * Smooths a value layer within regions. For each cell it averages the value over the cell and
 * those of its eight neighbours that carry exactly the same region value, then keeps the larger of
 * the original and that average. The first wire supplies the values and the second the regions, in
 * the order Connect was called; Inport is never read.
 */
using System;
using System.Collections.Generic;
using Plukit.Base;

namespace Dornenor.WorldGen.Atlas {
    sealed class ContinousRegionFilter : AtlasFilter {
        private readonly string _id;
        private readonly List<FilterConnection> _connections = new List<FilterConnection>();

        public ContinousRegionFilter(string id) {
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
            AtlasLayer result;
            // Any wire count other than two yields an all-zero layer. With two, both inputs must
            // exist before work starts; otherwise false lets the scheduler retry.
            if (_connections.Count != 2) {
                result = new AtlasLayer();
            } else {
                var valueConnection = _connections[0];
                var regionConnection = _connections[1];
                if (!layers.ContainsKey(valueConnection.Filter.OutportName(valueConnection.Outport))) {
                    return false;
                }
                if (!layers.ContainsKey(regionConnection.Filter.OutportName(regionConnection.Outport))) {
                    return false;
                }
                result = new AtlasLayer();

                var values = layers[valueConnection.Filter.OutportName(valueConnection.Outport)];
                var regions = layers[regionConnection.Filter.OutportName(regionConnection.Outport)];

                for (var y = 0; y < AtlasConstants.SideLength; y++) {
                    // Neighbours past the border are clamped onto the edge row or column itself.
                    // At y=511 the "down" samples repeat row 511, so the centre can be counted
                    // more than once.
                    var downY = y + 1;
                    if (downY == AtlasConstants.SideLength) downY = y;

                    var upY = y - 1;
                    if (upY < 0) upY = 0;

                    for (var x = 0; x < AtlasConstants.SideLength; x++) {
                        var rightX = x + 1;
                        if (rightX == AtlasConstants.SideLength) rightX = x;

                        var leftX = x - 1;
                        if (leftX < 0) leftX = 0;

                        var region = regions[x, y];
                        var sum = values[x, y];
                        // The centre always counts once before any neighbours, so count is at
                        // least 1 and the division below never divides by zero.
                        var count = 1;

                        Accumulate(values, regions, rightX, y, region, ref sum, ref count);
                        Accumulate(values, regions, leftX, y, region, ref sum, ref count);
                        Accumulate(values, regions, x, downY, region, ref sum, ref count);
                        Accumulate(values, regions, rightX, downY, region, ref sum, ref count);
                        Accumulate(values, regions, leftX, downY, region, ref sum, ref count);
                        Accumulate(values, regions, x, upY, region, ref sum, ref count);
                        Accumulate(values, regions, rightX, upY, region, ref sum, ref count);
                        Accumulate(values, regions, leftX, upY, region, ref sum, ref count);

                        // This only raises values. Centre 1 with one same-region neighbour of 3
                        // gives sum 4, count 2, average 2, and result 2; a centre of 5 would stay
                        // 5.
                        result[x, y] = Math.Max(values[x, y], sum / count);
                    }
                }
            }

            layers.Add(_id, result);
            return true;
        }

        /// <summary>
        /// Region values are compared with exact float equality, so each region must be encoded as
        /// a value that repeats exactly.
        /// </summary>
        private static void Accumulate(AtlasLayer values, AtlasLayer regions, int x, int y, float region, ref float sum, ref int count) {
            if (regions[x, y] == region) {
                sum += values[x, y];
                count++;
            }
        }

        /// <summary>
        /// Outports are numbered from 1 here: outport 1 names the only output.
        /// </summary>
        public override string OutportName(int outport) {
            return OutportNames()[outport - 1];
        }

        public override void Bind(Vector2F offset, long seed) {
        }
    }
}
