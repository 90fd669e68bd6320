/*
 * Copies a single input layer, cell by cell, into a new layer under its own id, or produces an
 * all-zero layer when unwired. Boxes wired to it read the copy rather than the source.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Plukit.Base;

namespace Dornenor.WorldGen.Atlas {
    public sealed class ConsumerFilter : AtlasFilter {
        private readonly string _id;
        private readonly List<FilterConnection> _connections = new List<FilterConnection>();

        public ConsumerFilter(string id) {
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
            if (_connections.Count > 0) {
                // Single throws an InvalidOperationException if more than one wire was connected,
                // so a consumer accepts at most one input.
                var connection = _connections.Single();
                if (!layers.ContainsKey(connection.Filter.OutportName(connection.Outport))) {
                    return false;
                }

                // A new layer rather than the input's reference, so the source and the copy are
                // separate objects in Layers.
                result = new AtlasLayer();

                var other = layers[connection.Filter.OutportName(connection.Outport)];

                for (var y = 0; y < AtlasConstants.SideLength; y++) {
                    for (var x = 0; x < AtlasConstants.SideLength; x++) {
                        result[x, y] = other[x, y];
                    }
                }
            } else {
                result = new AtlasLayer();
            }
            layers.Add(_id, result);
            return true;
        }

        public override string OutportName(int outport) {
            // Outports are numbered from 0 here: only outport 0 names the layer.
            return OutportNames()[outport];
        }

        public override void Bind(Vector2F offset, long seed) {
            
        }
    }
}
