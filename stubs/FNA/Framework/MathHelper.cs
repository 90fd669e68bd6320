// Stand-in for FNA's Microsoft.Xna.Framework.MathHelper: the scalar helpers the game calls.
using System;

namespace Microsoft.Xna.Framework {
    /// <summary>
    /// Unlike FNA's MathHelper, this one has no PiOver4, Min, Max, Hermite or ToDegrees.
    /// </summary>
    public static class MathHelper {
        public const float Pi = (float)Math.PI;
        public const float PiOver2 = (float)(Math.PI / 2.0);
        public const float TwoPi = (float)(Math.PI * 2.0);

        public static float Clamp(float value, float min, float max) {
            value = (value > max) ? max : value;
            value = (value < min) ? min : value;
            return value;
        }

        public static float Lerp(float value1, float value2, float amount) {
            return value1 + (value2 - value1) * amount;
        }

        public static float SmoothStep(float value1, float value2, float amount) {
            float t = Clamp(amount, 0f, 1f);
            return Lerp(value1, value2, t * t * (3f - 2f * t));
        }

        public static float ToRadians(float degrees) {
            return (float)(degrees * (Math.PI / 180.0));
        }

        /// <summary>Brings an angle into the range -Pi..Pi.</summary>
        public static float WrapAngle(float angle) {
            if (angle > -Pi && angle <= Pi) {
                return angle;
            }
            angle = (float)Math.IEEERemainder(angle, TwoPi);
            if (angle <= -Pi) {
                angle += TwoPi;
            } else if (angle > Pi) {
                angle -= TwoPi;
            }
            return angle;
        }
    }
}
