/*
 * Records one wire: the receiving filter's input port, the source filter, and the source's outport
 * number used to look up its layer name.
 */
namespace Dornenor.WorldGen.Atlas {
    sealed class FilterConnection {
        public int Inport;
        public AtlasFilter Filter;
        public int Outport;

        public FilterConnection(int inport, AtlasFilter filter, int outport) {
            Inport = inport;
            Filter = filter;
            Outport = outport;
        }
    }
}
