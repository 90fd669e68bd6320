/*
 * Tracks one button, digital or analog, across frames. Apply, ApplyValues and ApplyAnalog collect
 * edge and level flags between frames. Update runs once per frame with the game time and turns
 * those flags into a sampled state, a one-frame click, key-repeat pulses and double-press
 * detection, then clears the edge flags. Reset clears the latched flags but leaves State.
 */
using System;
using Dornenor.Core;

namespace Dornenor.Client
{
    public sealed class SampleState
    {
        public struct SampleStateLiveValues
        {
            public bool State;
            public bool UpLevel;
            public bool ReleaseLevel;
            public bool DoublePressedLevel;
            public bool DownLevel;
            public bool UpToDown;
            public bool DownLinger;

            public override string ToString()
            {
                return "{" + State + "," + UpLevel + "," + ReleaseLevel + "," + DoublePressedLevel + "," + DownLevel + "," + UpToDown + "," + DownLinger + "}";
            }
        }

        public SampleStateLiveValues Values;

        public bool Sampled;
        public bool DownClick;
        public bool DownClickRepeatable;

        private double _delta;
        private double _epoch;
        private double _holdEpoch;
        private double _releaseEpoch;
        private float _analogTriggerMax;
        private float _analogTriggerMin;
        private int _repeatCount;

        public void Update(double gameTime)
        {
            _delta = gameTime - _epoch;
            _epoch = gameTime;

            var prev = this.Sampled;

            // A press and a release inside one frame leave State unchanged but set both UpLevel
            // and DownLevel, so Sampled flips for one frame and the tap is not lost.
            if (Values.State != Sampled) { Sampled = Values.State; }
            else if (Values.UpLevel && Values.DownLevel) { Sampled = !Values.State; }
            else { Sampled = Values.State; }

            // True only on the Update that follows a down edge, unless repeat below also raises
            // DownClickRepeatable.
            DownClick = Values.UpToDown || (Sampled && !prev);
            DownClickRepeatable = DownClick;

            // Restarts the repeat timer on each press and while released, so repeats are counted
            // only during a continuous hold.
            if (DownClick || !Sampled)
            {
                _holdEpoch = gameTime;
                _repeatCount = 0;
            }

            if (Constants.EnableRepeat)
            {
                if (Sampled && !DownClickRepeatable)
                {
                    var repeat = gameTime - _holdEpoch;
                    // The wait between repeats shrinks geometrically: KeyRepeatInitial before the
                    // first, then KeyRepeatInitial times KeyRepeatCurve, and so on, but never
                    // below KeyRepeatMinimum.
                    var grace = Math.Max(Constants.KeyRepeatMinimum, Constants.KeyRepeatInitial * Math.Pow(Constants.KeyRepeatCurve, _repeatCount));

                    if (repeat > grace)
                    {
                        DownClickRepeatable = true;
                        // Advancing by grace, not jumping to gameTime, keeps repeats on schedule
                        // when frame times vary.
                        _holdEpoch += grace;
                        _repeatCount++;
                    }
                }
            }

            Values.DownLinger = (Values.State || Sampled || DownClick) || Values.DownLevel;

            if (Values.UpLevel)
            {
                Values.ReleaseLevel = true;
            }

            if (Values.UpToDown)
            {
                // Compares against the previous down edge, because _releaseEpoch is set on each
                // UpToDown. The flag stays set until State goes up.
                if (gameTime - _releaseEpoch <= Constants.DoublePressDebounce)
                    Values.DoublePressedLevel = true;
                _releaseEpoch = gameTime;
            }
            if (!Values.State) Values.DoublePressedLevel = false;

            // Edge flags are used once per Update. ReleaseLevel and DoublePressedLevel stay
            // latched until Reset.
            Values.UpToDown = false;
            Values.UpLevel = false;
            Values.DownLevel = false;
        }

        public void Apply(bool state)
        {
            if (state)
            {
                Values.DownLevel = true;
                Values.DownLinger = true;
            }
            else Values.UpLevel = true;
            // Set only on an up-to-down change, not when down is applied again while already held.
            if (state && !Values.State) Values.UpToDown = true;
            Values.State = state;
        }

        public void Reset()
        {
            Values.DownLevel = false;
            Values.DownLinger = false;
            Values.UpLevel = false;
            Values.UpToDown = false;
            Values.ReleaseLevel = false;
            Values.DoublePressedLevel = false;
        }

        public void ApplyValues(SampleStateLiveValues input)
        {
            Values.State = input.State;
            // OR-merging keeps edges from several sources until the next Update. The last caller
            // decides State.
            Values.DownLevel |= input.DownLevel;
            Values.DownLinger |= input.DownLinger;
            Values.UpLevel |= input.UpLevel;
            Values.UpToDown |= input.UpToDown;
        }

        public void ApplyAnalog(float axis)
        {
            if (axis < 0) axis = 0;
            if (axis > 1) axis = 1;

            var state = Values.State;

            if (!state)
            {
                // Hysteresis: press once the axis rises a threshold above the lowest value seen
                // while released, and release once it falls a threshold below the highest value
                // seen while pressed. Full travel to 1 or 0 always switches.
                if (axis >= 1 || axis >= _analogTriggerMin + Constants.AnalogAxisThreshold)
                {
                    state = true;
                    _analogTriggerMin = axis;
                    _analogTriggerMax = axis;
                }
            }
            else
            {
                if (axis <= 0 || axis <= _analogTriggerMax - Constants.AnalogAxisThreshold)
                {
                    state = false;
                    _analogTriggerMin = axis;
                    _analogTriggerMax = axis;
                }
            }

            Apply(state);

            // Follows the extreme in the current direction, so the next switch is measured from
            // it.
            if (!state)
            {
                if (axis < _analogTriggerMin) _analogTriggerMin = axis;
            }
            else
            {
                if (axis > _analogTriggerMax) _analogTriggerMax = axis;
            }
        }
    }

}
