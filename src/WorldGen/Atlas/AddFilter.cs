/*
 * Produces one layer whose cells are the sum of every connected input layer, stored under the id
 * it was built with. AtlasMap's scheduler calls Process repeatedly; it returns false until all
 * inputs exist, then stores the sum once.
 */
using System.Collections.Generic;
using Plukit.Base;

namespace Dornenor.WorldGen.Atlas {
    public sealed class AddFilter : AtlasFilter {
        private readonly string _id;
        /// <summary>
        /// One entry per wire into this filter. Inport is never read, so wire order and port
        /// numbers don't change the sum.
        /// </summary>
        private readonly List<FilterConnection> _connections = new List<FilterConnection>();

        public AddFilter(string id) {
            _id = id;
        }

        public override void Connect(int inport, AtlasFilter filter, int outport) {
            _connections.Add(new FilterConnection(inport, filter, outport));
        }

        public override List<string> OutportNames() {
            return new List<string> { _id };
        }

        public override bool Process(Dictionary<string, AtlasLayer> layers) {
            // A layer already stored under this id means two boxes share the id or this box ran
            // twice in one Generate; both are treated as errors.
            if (layers.ContainsKey(_id)) {
                throw new System.Exception("derp");
            }
            // Every input must be ready before any summing starts; returning false lets the
            // scheduler requeue this filter and try again later.
            foreach (var connection in _connections) {
                if (!layers.ContainsKey(connection.Filter.OutportName(connection.Outport))) {
                    return false;
                }
            }

            var input = new AtlasLayer();
            for (var y = 0; y < AtlasConstants.SideLength; y++) {
                for (var x = 0; x < AtlasConstants.SideLength; x++) {
                    input[x, y] = 0;
                }
            }

            // With no connections the result stays all zero. With inputs of 1 and 2 at a cell,
            // that cell becomes 3.
            foreach (var connection in _connections) {
                var other = layers[connection.Filter.OutportName(connection.Outport)];
                for (var y = 0; y < AtlasConstants.SideLength; y++) {
                    for (var x = 0; x < AtlasConstants.SideLength; x++) {
                        input[x, y] += other[x, y];
                    }
                }
            }

            layers.Add(_id, input);
            return true;
        }

        public override string OutportName(int outport) {
            return OutportNames()[outport - 4];
        }

        public override void Bind(Vector2F offset, long seed) {
            
        }
    }
}
