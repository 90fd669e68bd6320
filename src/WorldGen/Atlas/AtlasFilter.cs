/*
 * Defines atlas graph nodes: Connect wires inputs, Bind sets the tile offset and seed, and Process
 * adds named output layers once their inputs exist.
 */
using System.Collections.Generic;
using Plukit.Base;

namespace Dornenor.WorldGen.Atlas {
    public abstract class AtlasFilter {
        public abstract void Connect(int inport, AtlasFilter filter, int output);
        public abstract List<string> OutportNames();
        public abstract bool Process(Dictionary<string, AtlasLayer> layers);
        public abstract string OutportName(int outport);
        public abstract void Bind(Vector2F offset, long seed);
    }
}
