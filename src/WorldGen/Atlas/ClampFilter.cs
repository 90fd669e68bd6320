/*
 * Produces one layer that clamps each cell of a single input layer between a lower and an upper
 * bound. With no wires, or with several, it produces an all-zero layer instead.
 */
using System;
using System.Collections.Generic;
using Plukit.Base;

namespace Dornenor.WorldGen.Atlas {
    sealed class ClampFilter : AtlasFilter {
        private readonly string _id;
        private readonly float _min;
        private readonly float _max;
        private readonly List<FilterConnection> _connections = new List<FilterConnection>();

        /// <summary>
        /// Arguments arrive max first, then min, matching the call in the clamp factory.
        /// </summary>
        public ClampFilter(string id, float max, float min) {
            _id = id;
            _max = max;
            _min = min;
        }

        public override void Connect(int inport, AtlasFilter filter, int outport) {
            _connections.Add(new FilterConnection(inport, filter, outport));
        }

        public override List<string> OutportNames() {
            return new List<string> { _id };
        }

        public override bool Process(Dictionary<string, AtlasLayer> layers) {
            // A layer already under this id means a duplicate id or a repeated run in one
            // Generate, and either is treated as an error.
            if (layers.ContainsKey(_id)) {
                throw new System.Exception("derp");
            }
            AtlasLayer result;
            // Only exactly one wire is used; zero wires, or two or more, fall through to a blank
            // layer. With one wire the method returns false until that input exists.
            if (_connections.Count == 1) {
                var connection = _connections[0];
                
                if (!layers.ContainsKey(connection.Filter.OutportName(connection.Outport))) {
                    return false;
                }
                result = new AtlasLayer();

                var other = layers[connection.Filter.OutportName(connection.Outport)];
                for (var y = 0; y < AtlasConstants.SideLength; y++) {
                    for (var x = 0; x < AtlasConstants.SideLength; x++) {
                        result[x, y] = (other[x, y]).Clamp(_min, _max);
                    }
                }
            }
            else {
                result = new AtlasLayer();
            }

            layers.Add(_id, result);
            return true;
        }

        public override string OutportName(int outport) {
            // Outports are numbered from 1 here: outport 1 names this filter's only output, and
            // any other number throws from the list indexer.
            return OutportNames()[outport - 1];
        }

        public override void Bind(Vector2F offset, long seed) {
        }
    }
}
