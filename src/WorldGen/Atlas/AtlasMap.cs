/*
 * Builds and runs a graph of atlas filters that turns a tile offset and seed into named float
 * layers. A config blob lists boxes, each made by a factory chosen by its kind and parsed from its
 * id string. It also lists wires, which connect box outputs to inputs by list index. Generate
 * binds every box, then cycles a queue of boxes until each has stored its outputs in Layers.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Plukit.Base;
using Dornenor.Curves;

namespace Dornenor.WorldGen.Atlas {
    public sealed class AtlasMap {
        public readonly Dictionary<string, AtlasLayer> Layers = new Dictionary<string, AtlasLayer>();
        /// <summary>
        /// Curve boxes keep the Curve they were given when built, so curves must be loaded before
        /// ReadConfig for boxes to use them.
        /// </summary>
        public readonly Dictionary<string, Curve> Curves = new Dictionary<string, Curve>();

        private readonly List<AtlasFilter> _boxes = new List<AtlasFilter>();
        /// <summary>
        /// Factories keyed by box kind, each taking the box's id string. The first space-separated
        /// token names the output layer, and later tokens are numbers parsed with the invariant
        /// culture, so "0.5" parses whatever the system locale.
        /// </summary>
        private readonly Dictionary<string, Func<string, AtlasFilter>> _filters = new Dictionary<string, Func<string, AtlasFilter>>();

        private long _seed;
        private Vector2F _offset;

        public AtlasMap() {

            // The curve's name doubles as the output layer name. A missing curve is added as
            // Curve.Linear over the side length, and scale defaults to 1.
            _filters.Add("curve", (string id) => {
                var split = id.Split(' ');
                var key = split[0];
                Curve result;
                if(!Curves.TryGetValue(key, out result)) {
                    Curves.Add(key, Curve.Linear(AtlasConstants.SideLength));
                }
                
                var scale = 1f;
                if (split.Length > 1) {
                    scale = float.Parse(split[1], CultureInfo.InvariantCulture);
                }

                return new CurveFilter(key, Curves[key], scale);
            });
            
            // Expects "name scale footprint [octaves]"; fewer than three tokens throws an index
            // error, and octaves defaults to 1.
            _filters.Add("simplex", (string id) => {
                var split = id.Split(' ');
                
                var scale = float.Parse(split[1], CultureInfo.InvariantCulture);
                var footprint = float.Parse(split[2], CultureInfo.InvariantCulture);
                var octaves = 1;
                
                if (split.Length > 3) {
                    octaves = int.Parse(split[3], CultureInfo.InvariantCulture);
                }

                return new SimplexFilter(split[0], scale, footprint, octaves);
            });
            
            // "name" clamps to -1..1, "name 2" to -2..2, and "name 2 0" to 0..2. Max is passed
            // before min.
            _filters.Add("clamp", (string id) => {
                var split = id.Split(' ');
                var max = 1f;
                var min = -1f;
                
                if (split.Length >= 2) {
                    max = float.Parse(split[1], CultureInfo.InvariantCulture);
                    min = -max;
                }
                
                if (split.Length >= 3) {
                    min = float.Parse(split[2], CultureInfo.InvariantCulture);
                }

                return new ClampFilter(split[0], max, min);
            });

            _filters.Add("scale", (string id) => {
                var split = id.Split(' ');
                var scale = float.Parse(split[1], CultureInfo.InvariantCulture);

                return new ScaleFilter(split[0], scale);
            });

            _filters.Add("lerp", (string id) => {
                var split = id.Split(' ');
                return new LerpFilter(split[0]);
            });
            
            _filters.Add("terrasing", (string id) => {
                var split = id.Split(' ');
                return new TerrassingFilter(split[0]);
            });
            
            _filters.Add("round", (string id) => {
                var split = id.Split(' ');
                return new RoundFilter(split[0]);
            });
            
            _filters.Add("smooth", (string id) => {
                var split = id.Split(' ');
                return new SmoothFilter(split[0]);
            });
            
            _filters.Add("constant", (string id) => {
                var split = id.Split(' ');
                var result = float.Parse(split[1], CultureInfo.InvariantCulture);
                return new ConstantFilter(split[0], result);
            });

            // From here on the whole id string, spaces included, is the output name, and no
            // parameters are read.
            _filters.Add("consumer", (string id) => {
                return new ConsumerFilter(id);
            });
            
            _filters.Add("add", (string id) => {
                return new AddFilter(id);
            });

            _filters.Add("multiply", (string id) => {
                return new MultiplyFilter(id);
            });

            _filters.Add("edgeDetect", (string id) => {
                return new EdgeDetectFilter(id);
            });
            _filters.Add("continuousSmooth", (string id) => {
                return new ContinousRegionFilter(id);
            });
        }

        /// <summary>
        /// Resets layers and curves, leaving only the "linear" curve. Boxes built by ReadConfig are
        /// kept.
        /// </summary>
        public void Setup() {
            Layers.Clear();
            Curves.Clear();
            Curves.Add("linear", Curve.Linear(AtlasConstants.SideLength));
        }

        public void Generate(int offsetX, int offsetY, long seed) {
            _offset = new Vector2F(offsetX, offsetY);
            _seed = seed;
            // Layers from a previous run must be removed, because every box throws if its output
            // name already exists.
            Cleanup();
            foreach (var box in _boxes) {
                box.Bind(_offset, _seed);
            }
            
            // The total output count is the stop condition: the loop ends once Layers holds that
            // many entries, so output names must be unique across all boxes.
            var outports = 0;
            foreach (var box in _boxes) {
                outports += box.OutportNames().Count;
            }


            // Boxes start in config order. A box whose inputs aren't ready returns false and goes
            // to the back of the queue, so the graph is ordered by retrying. Example: if C reads
            // from A and is listed first, C is requeued once, A runs, then C succeeds.
            var boxQueue = new Queue<AtlasFilter>();
            boxQueue.EnqueueRange(_boxes);
            // A cycle, or a wire to a name nothing produces, never completes. After 100000
            // attempts this throws instead of spinning forever.
            var timeout = 100000;
            while (Layers.Count < outports) {
                if (timeout-- < 0) {
                    throw new Exception("Endless loop");
                }
                var box = boxQueue.Dequeue();
                if (!box.Process(Layers)) {
                    boxQueue.Enqueue(box);
                }
            }
        }

        /// <summary>
        /// Boxes are built in list order, and wires address them by that index. In a wire, f and fc
        /// are the source box and its outport, and t and tc are the target box and its inport. Each
        /// wire is stored on the target through Connect.
        /// </summary>
        public void ReadConfig(Blob blob) {
            _boxes.Clear();

            var boxes = blob.FetchList("boxes");
            foreach (var e in boxes) {
                var subBlob = e.Blob();
                _boxes.Add(FilterBuilder(subBlob.GetString("kind"), subBlob.GetString("id")));
            }

            var wires = blob.FetchList("wires");
            foreach (var e in wires) {
                var sub = e.Blob();
                var from = (int)sub.GetLong("f");
                var fromc = (int)sub.GetLong("fc");
                
                var to = (int)sub.GetLong("t");
                var toc = (int)sub.GetLong("tc");

                _boxes[to].Connect(toc, _boxes[from], fromc);
            }
        }


        private AtlasFilter FilterBuilder(string kind, string id) {
            return _filters[kind].Invoke(id);
        }

        /// <summary>
        /// Appends each curve as an entry holding its name under "code" and its samples as doubles,
        /// the format that LoadCurvesConfig reads back.
        /// </summary>
        public void WriteCurvesConfig(Blob blob) {
            var curvesList = blob.FetchList("curves");
            foreach (var curve in Curves) {
                var curveBlobEntry = BlobAllocator.ListEntry();
                curvesList.Add(curveBlobEntry);
                var curveBlob = curveBlobEntry.Blob();
                curveBlob.SetString("code", curve.Key);
                var samples = curveBlob.FetchList("samples");
                foreach (var sample in curve.Value.Samples) {
                    var sampleBlobEntry = BlobAllocator.ListEntry();
                    sampleBlobEntry.SetDouble(sample);
                    samples.Add(sampleBlobEntry);
                }
            }
        }

        /// <summary>
        /// Replaces all curves, including "linear", with those in the blob. Two entries with the
        /// same code throw from Dictionary.Add.
        /// </summary>
        public void LoadCurvesConfig(Blob blob) {
            Curves.Clear();

            var curvesList = blob.FetchList("curves");
            foreach (var curveBlobEntry in curvesList) {
                var key = curveBlobEntry.Blob().GetString("code");
                var samples = curveBlobEntry.Blob().FetchList("samples");
                var sampleArray = new float[samples.Count];
                var i = 0;
                foreach (var sampleBlobEntry in samples) {
                    sampleArray[i++] = (float)sampleBlobEntry.GetDouble();
                }
                Curves.Add(key, new Curve(sampleArray));
            }
        }

        public void Cleanup() {
            Layers.Clear();
        }
    }
}
