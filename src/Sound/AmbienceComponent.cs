/*
 * Holds the tuning values of an ambience pack, read once from a config blob in the constructor and
 * exposed read-only. Every key except "frequency" has a fallback: volume 1.0, pitch variance 0.5,
 * and zero for the other variances and the distance.
 */
using Plukit.Base;

namespace Dornenor.Sound {
    internal class AmbienceComponent {
        public int Frequency {
            get;
            private set;
        }
        public float Volume {
            get;
            private set;
        }
        public float VolumeVariance {
            get;
            private set;
        }
        public int FreqVariance {
            get;
            private set;
        }
        public float PitchVariance {
            get;
            private set;
        }
        public float Distance {
            get;
            private set;
        }
        public float DistanceVariance {
            get;
            private set;
        }

        public AmbienceComponent(Blob config) {
            // Frequency is read with no fallback, unlike every key below. Longs and doubles are
            // narrowed to int and float.
            Frequency = (int)config.GetLong("frequency");
            Volume = (float)config.GetDouble("volume", 1.0);
            VolumeVariance = (float)config.GetDouble("volumeVariance", 0.0);
            FreqVariance = (int)config.GetLong("freqVariance", 0);
            PitchVariance = (float)config.GetDouble("pitchVariance", 0.5);
            Distance = (float)config.GetDouble("distance", 0.0);
            DistanceVariance = (float)config.GetDouble("distanceVariance", 0.0);
        }
    }
}
