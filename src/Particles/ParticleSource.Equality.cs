/*
 * Equal values compare every configured field, while GetHashCode mixes only five of them. Each of
 * those five is also compared in Equals, so equal sources hash alike, and sources that differ
 * elsewhere just share a bucket.
 */
namespace Dornenor.Particles
{
    public partial struct ParticleSource
    {
        /// <summary>
        /// Two sources are equal when they emit alike: every configured field matches. The
        /// running state (emit period, carried fraction, previous step) takes no part.
        /// </summary>
        public bool Equals(ParticleSource other)
        {
            return Code == other.Code
                && AngularVelocity == other.AngularVelocity
                && Color.Equals(other.Color)
                && ColorSpread.Equals(other.ColorSpread)
                && EmitVelocity.Equals(other.EmitVelocity)
                && EmitVelocitySpread.Equals(other.EmitVelocitySpread)
                && GravityFactor.Equals(other.GravityFactor)
                && LiveDuration == other.LiveDuration
                && Matrix.Equals(other.Matrix)
                && Offset.Equals(other.Offset)
                && ParticlesPerSecond == other.ParticlesPerSecond
                && Position.Equals(other.Position)
                && PositionSpread.Equals(other.PositionSpread)
                && Scale == other.Scale
                && ScaleSpread == other.ScaleSpread
                && EmitDuration == other.EmitDuration
                && InsideMasking == other.InsideMasking
                && VelocityStretch == other.VelocityStretch
                && PositionRotation == other.PositionRotation
                && Emissive == other.Emissive;
        }

        public override bool Equals(object obj)
        {
            // A null or a boxed value of any other type fails the is test and returns false
            // without casting.
            return obj is ParticleSource && Equals((ParticleSource)obj);
        }

        public override int GetHashCode()
        {
            // Multiplying by 31 can overflow int; unchecked makes it wrap instead of throwing in a
            // checked build.
            unchecked
            {
                // A null Code contributes 0 and starts the hash; e.g. null Code with a Color hash
                // of 7 gives 0 * 31 + 7 = 7 before Position is mixed in.
                var hash = Code == null ? 0 : Code.GetHashCode();
                hash = hash * 31 + Color.GetHashCode();
                hash = hash * 31 + Position.GetHashCode();
                hash = hash * 31 + ParticlesPerSecond.GetHashCode();
                hash = hash * 31 + LiveDuration.GetHashCode();
                return hash;
            }
        }
    }
}
