using System;
using System.Collections.Generic;

namespace Dornenor.Curves {
    /// <summary>
    /// A curve over [0, 1] given by evenly spaced samples; values between samples are interpolated
    /// linearly.
    /// </summary>
    public sealed class Curve {
        private readonly float[] _samples;

        public Curve(float[] samples) {
            if (samples == null || samples.Length < 2) {
                throw new ArgumentException("A curve needs at least two samples.", "samples");
            }
            _samples = samples;
        }

        public IEnumerable<float> Samples {
            get { return _samples; }
        }

        /// <summary>
        /// The identity curve: sample i holds i / (sampleCount - 1).
        /// </summary>
        public static Curve Linear(int sampleCount) {
            if (sampleCount < 2) {
                sampleCount = 2;
            }
            var samples = new float[sampleCount];
            for (var i = 0; i < sampleCount; i++) {
                samples[i] = i / (float)(sampleCount - 1);
            }
            return new Curve(samples);
        }

        /// <summary>
        /// Looks up t (clamped to [0, 1]) on the curve.
        /// </summary>
        public float Forward(float t) {
            if (t <= 0f) {
                return _samples[0];
            }
            var last = _samples.Length - 1;
            if (t >= 1f) {
                return _samples[last];
            }
            var position = t * last;
            var index = (int)position;
            if (index >= last) {
                return _samples[last];
            }
            var fraction = position - index;
            return _samples[index] + (_samples[index + 1] - _samples[index]) * fraction;
        }
    }
}
