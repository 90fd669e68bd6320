/*
 * Defines an animated skeleton. It reads a code, offset, translation, scale and named timelines
 * from a config blob, normalizes the shared frame list through the root bone configuration, and
 * records each named bone's z-bias. Timelines are contiguous ranges of that frame list. The query
 * methods pick two neighbouring frames by phase and interpolate linearly between them. The result
 * either replaces or blends into a BoneQuery's data (QueryCycleBlended), or adds a delta from a
 * base frame (QueryCycleAdditive). BoneQuery instances are pooled per definition: CreateQuery
 * reuses a queued instance and DeallocateBoneQuery returns one, and the _pooled flag makes a
 * double return or the reuse of a live instance throw.
 */
using System.Collections.Generic;
using System.Linq;
using Plukit.Base;

namespace Dornenor.Gfx
{
    public sealed class BoneDefinition
    {
        private readonly Dictionary<string, int> _boneZBias = new Dictionary<string, int>();
        private readonly BoneConfiguration _configuration;
        private readonly float _frameTime;
        private readonly Queue<BoneQuery> _boneQueryAllocator = new Queue<BoneQuery>();
        private readonly List<BoneState> _states;
        private readonly Dictionary<string, Timeline> _timelines = new Dictionary<string, Timeline>();

        /// <summary>
        /// FirstFrame and BaseFrame are absolute indices into _states. Count is the inclusive
        /// number of frames, and BaseFrame is the reference pose for additive sampling.
        /// </summary>
        private struct Timeline
        {
            public string Code;
            public int Count;
            public int FirstFrame;
            public int BaseFrame;
        }

        public float Scale { get; private set; }
        public Vector3F Translation { get; private set; }
        public Vector3F Offset { get; private set; }

        public BoneDefinition(Blob config, BoneConfiguration boneConfiguration, List<BoneState> frameStates, float frameTime)
        {
            Code = config.GetString("code");
            Offset = config.GetBlob("offset").GetVector3F();
            Translation = config.GetBlob("translation").GetVector3F();
            Scale = (float) config.GetDouble("scale");

            _configuration = boneConfiguration;
            _states = frameStates;
            _frameTime = frameTime;

            // _states is kept by reference, so every later sample reads the scaled, axis-remapped,
            // radian values produced here.
            _configuration.NormalizeFrames(_states, Scale);

            foreach (var kv in config.GetBlob("timelines").KeyValueIteratable)
            {
                var timeline = new Timeline {Code = kv.Key};

                var timelineBlob = kv.Value.Blob();
                var start = timelineBlob.GetLong("start");
                var end = timelineBlob.GetLong("end");

                timeline.FirstFrame = (int)start;
                // The range is inclusive: start 10 and end 19 give Count 10. BaseFrame defaults to
                // start when no base is given.
                timeline.Count = 1 + (int)(end - start);
                timeline.BaseFrame = (int) timelineBlob.GetLong("base", start);

                _timelines.Add(timeline.Code, timeline);
            }

            // Unnamed nodes are skipped; a duplicate bone name would make Add throw.
            foreach (var boneNode in _configuration.Visit(x => x.Children))
            {
                if (boneNode.Name == null)
                {
                    continue;
                }

                _boneZBias.Add(boneNode.Name, boneNode.Zbias);
            }
        }

        public string Code { get; private set; }

        /// <summary>
        /// A new query is sized from the slot count of the first frame, so at least one frame state
        /// is required. The configuration must already have run BuildConfigurations.
        /// </summary>
        public BoneQuery CreateQuery()
        {
            if (_boneQueryAllocator.Count > 0)
            {
                var q = _boneQueryAllocator.Dequeue();
                if (!q._pooled)
                {
                    throw new System.Exception();
                } 
                q._pooled = false;
                return q;
            }
            return new BoneQuery(this, _states[0].Data.Length, _configuration, Offset);
        }

        /// <summary>
        /// Returning an instance that is already pooled throws. The caller's reference is set to
        /// null.
        /// </summary>
        internal void DeallocateBoneQuery(ref BoneQuery boneQuery)
        {
            if (boneQuery._pooled)
            {
                throw new System.Exception();
            }
            boneQuery._pooled = true;
            _boneQueryAllocator.Enqueue(boneQuery);

            boneQuery = null;
        }

        /// <summary>
        /// Only the first code's timeline sets the cycle length for all codes. Example: Step
        /// 3,000,000, frame time 0.1, factor 1 and Count 11 give 30 frames / 10 = 3.0 cycles, so
        /// animstep is 3 and the phase is 0. The integer cycle number seeds the deterministic pick
        /// of which code plays for that whole cycle.
        /// </summary>
        public void QueryPhaseFromTimestep(string[] codes, Timestep step, float animationFactor, out string idleAnimation, out float idlePhase)
        {
            Timeline timeline;
            if (!_timelines.TryGetValue(codes[0], out timeline))
            {
                throw new KeyNotFoundException("Code not found: " + codes[0]);
            }
            var time = (step.Step / 1000000.0 / _frameTime) * animationFactor / (timeline.Count - 1);
            var animstep = (long)time;
            idlePhase = (float)(time % 1);
            var animcode = DeterministicRandom.BadRandom(DeterministicRandom.BuildBadHash(animstep, animstep, animstep), 0, codes.Length - 1);
            idleAnimation = codes[animcode];
        }

        public void QueryCycleBlended(BoneQuery query, string code, float phase, float blend)
        {
            // A non-positive blend and an unknown code both leave the query untouched and
            // UpdateNeeded unchanged.
            if (blend <= 0)
            {
                return;
            }

            phase = phase.Clamp(0f, 1f);
            Timeline timeline;
            if (!_timelines.TryGetValue(code, out timeline))
            {
                return;
            }

            var data = query.Data.Data;
            query.UpdateNeeded = true;

            var bones = data.Length;

            // A timeline with FirstFrame -1 has no frames; it pulls every slot toward zero
            // instead.
            if (timeline.FirstFrame == -1)
            {
                if (blend >= 1)
                {
                    for (var i = 0; i < bones; i++)
                    {
                        data[i] = Vector3F.Zero;
                    }
                }
                else
                {
                    for (var i = 0; i < bones; i++)
                    {
                        data[i] = Vector3F.Lerp(data[i], Vector3F.Zero, blend);
                    }
                }
                return;
            }

            // Example: phase 0.5 with Count 11 gives t = 5, frames 5 and 6, and pt = 0. At phase 1
            // frame2 wraps back into range, but pt is 0 there, so only frame1 contributes.
            var t = phase * (timeline.Count - 1);
            var frame1 = (int) t;
            var frame2 = (frame1 + 1).Wrap(0, timeline.Count);
            var pt = t - frame1;

            frame1 += timeline.FirstFrame;
            frame2 += timeline.FirstFrame;

            var frameData1 = _states[frame1].Data;
            var frameData2 = _states[frame2].Data;

            // A full blend overwrites the slot with the interpolated value; a partial blend moves
            // the previous value toward it by the blend fraction.
            if (blend >= 1)
            {
                for (var i = 0; i < bones; i++)
                {
                    var a = frameData1[i];
                    var b = frameData2[i];
                    var value = new Vector3F(
                        (b.X - a.X) * pt + a.X,
                        (b.Y - a.Y) * pt + a.Y,
                        (b.Z - a.Z) * pt + a.Z);
                    data[i] = value;
                }
            }
            else
            {
                for (var i = 0; i < bones; i++)
                {
                    var a = frameData1[i];
                    var b = frameData2[i];
                    var previous = data[i];
                    var value = new Vector3F(
                        (((b.X - a.X) * pt + a.X) - previous.X) * blend + previous.X,
                        (((b.Y - a.Y) * pt + a.Y) - previous.Y) * blend + previous.Y,
                        (((b.Z - a.Z) * pt + a.Z) - previous.Z) * blend + previous.Z);
                    data[i] = value;
                }
            }
        }

        /// <summary>
        /// Adds blend × (interpolated sample − base frame) to each slot, so a sample equal to the
        /// base pose leaves the data unchanged.
        /// </summary>
        public void QueryCycleAdditive(BoneQuery query, string code, float phase, float blend)
        {
            if (blend <= 0)
            {
                return;
            }

            phase = phase.Clamp(0f, 1f);
            if (!_timelines.ContainsKey(code))
            {
                return;
            }

            var timeline = _timelines[code];

            var baseData = _states[_timelines[code].BaseFrame].Data;

            var t = phase * (timeline.Count - 1);
            var frame1 = (int)t;
            // Clamping instead of wrapping keeps the second frame on the last frame at the end of
            // the range.
            var frame2 = (frame1 + 1).Clamp(0, timeline.Count - 1);
            var pt = t - frame1;

            frame1 += timeline.FirstFrame;
            frame2 += timeline.FirstFrame;

            var data = query.Data.Data;
            query.UpdateNeeded = true;

            var bones = data.Length;

            var frameData1 = _states[frame1].Data;
            var frameData2 = _states[frame2].Data;

            for (var i = 0; i < bones; i++)
            {
                data[i] += blend * (Vector3F.Lerp(frameData1[i], frameData2[i], pt) - baseData[i]);
            }
        }

        /// <summary>
        /// Returns elapsed cycles without clamping, so the result can exceed 1. Example: 500,000
        /// steps, frame time 0.05 and 11 frames give 10 frames / 10 = 1.0. An unknown code gives 0
        /// and a single-frame timeline gives 1.
        /// </summary>
        public float QueryAnimationPhaseFromTimestep(string code, long steps)
        {
            Timeline timeline;
            if (!_timelines.TryGetValue(code, out timeline))
            {
                return 0f;
            }
            var frames = timeline.Count;
            if (frames <= 1)
            {
                return 1f;
            }
            return (float)((steps / 1000000.0) / _frameTime / (frames - 1));
        }

        /// <summary>
        /// Multiplies Count by the frame time and 1,000,000, so 11 frames at 0.05 give 550,000. An
        /// unknown code yields 1.
        /// </summary>
        public long AnimationDuration(string code)
        {
            if (!_timelines.ContainsKey(code))
            {
                return 1L;
            }
            return (long)(_timelines[code].Count * _frameTime * 1000000);
        }


        /// <summary>
        /// Throws KeyNotFoundException for an unnamed or unknown bone.
        /// </summary>
        public int BoneZBias(string bone)
        {
            return _boneZBias[bone];
        }
    }
}
