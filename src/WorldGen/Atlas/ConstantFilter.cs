/*
 * Produces one layer with every cell set to a fixed amount. It has no inputs, so Process succeeds
 * on its first call.
 */
using System.Collections.Generic;
using Plukit.Base;

namespace Dornenor.WorldGen.Atlas {
    sealed class ConstantFilter : AtlasFilter {
        private readonly string _id;
        private readonly float _amount;

        public ConstantFilter(string id, float amount) {
            _id = id;
            _amount = amount;
        }

        /// <summary>
        /// Wires into a constant are discarded.
        /// </summary>
        public override void Connect(int inport, AtlasFilter filter, int output) {
        }

        public override List<string> OutportNames() {
            return new List<string> { _id };
        }

        public override bool Process(Dictionary<string, AtlasLayer> layers) {
            if (layers.ContainsKey(_id)) {
                throw new System.Exception("derp");
            }

            var result = new AtlasLayer();

            for (var y = 0; y < AtlasConstants.SideLength; y++) {
                for (var x = 0; x < AtlasConstants.SideLength; x++) {
                    result[x, y] = _amount;
                }
            }

            layers.Add(_id, result);
            return true;
        }

        public override string OutportName(int outport) {
            // Outports are numbered from 0 here: only outport 0 names the layer.
            return OutportNames()[outport];
        }

        /// <summary>
        /// The fill value depends on neither the tile nor the seed, so binding does nothing.
        /// </summary>
        public override void Bind(Vector2F offset, long seed) {
            
        }
    }
}
