using System;
using System.Runtime.InteropServices;
using Microsoft.Xna.Framework.Audio;

namespace Dornenor.Sound {
    public sealed partial class SoundDatabase {
        /// <summary>
        /// Points sampled between two neighbouring key points of a falloff curve.
        /// </summary>
        private const int FalloffStepsPerSegment = 8;

        /// <summary>
        /// Builds an emitter's volume falloff curve in unmanaged memory, laid out as the audio
        /// backend reads a distance curve: a pointer to the points and their count, followed by
        /// the points themselves as (distance, level) float pairs, distances scaled so that
        /// infDistance is 1. Between the key points zero, min, max and inf the level moves as
        /// t^curveFactor. The caller frees the block with Marshal.FreeHGlobal.
        /// </summary>
        private static IntPtr PrepareEmitterFalloffCurve(AudioEmitter emitter,
            double zeroDistance, double zeroLevel,
            double minDistance, double minLevel,
            double maxDistance, double maxLevel,
            double infDistance, double infLevel,
            double curveFactor) {
            if (emitter == null) throw new ArgumentNullException("emitter");
            if (!(zeroDistance <= minDistance && minDistance <= maxDistance && maxDistance <= infDistance) || infDistance <= 0)
                throw new Exception("Emitter falloff distances must rise from zero to inf: " + zeroDistance + " " + minDistance + " " + maxDistance + " " + infDistance);
            if (curveFactor <= 0)
                throw new Exception("Emitter falloff curveFactor must be above zero: " + curveFactor);

            var keyDistances = new[] { zeroDistance, minDistance, maxDistance, infDistance };
            var keyLevels = new[] { zeroLevel, minLevel, maxLevel, infLevel };

            var distances = new float[1 + 3 * FalloffStepsPerSegment];
            var levels = new float[distances.Length];
            var count = 0;
            distances[count] = (float)(zeroDistance / infDistance);
            levels[count] = (float)zeroLevel;
            count++;
            for (var segment = 0; segment < 3; segment++) {
                var d0 = keyDistances[segment];
                var d1 = keyDistances[segment + 1];
                // Segments of no length add nothing: curve distances must keep rising.
                if (d1 <= d0) continue;
                for (var step = 1; step <= FalloffStepsPerSegment; step++) {
                    var t = (double)step / FalloffStepsPerSegment;
                    var shaped = Math.Pow(t, curveFactor);
                    distances[count] = (float)((d0 + (d1 - d0) * t) / infDistance);
                    levels[count] = (float)(keyLevels[segment] + (keyLevels[segment + 1] - keyLevels[segment]) * shaped);
                    count++;
                }
            }

            var header = IntPtr.Size * 2;
            var buffer = Marshal.AllocHGlobal(header + count * 8);
            Marshal.WriteIntPtr(buffer, 0, new IntPtr(buffer.ToInt64() + header));
            Marshal.WriteInt32(buffer, IntPtr.Size, count);
            var points = new float[count * 2];
            for (var i = 0; i < count; i++) {
                points[i * 2] = distances[i];
                points[i * 2 + 1] = levels[i];
            }
            Marshal.Copy(points, 0, new IntPtr(buffer.ToInt64() + header), points.Length);
            return buffer;
        }
    }
}
