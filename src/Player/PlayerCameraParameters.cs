/*
 * Holds four third-person camera settings, seeded from Constants. Each Apply method clamps its
 * value into a fixed range, and the field-of-view step goes through the value setter so both paths
 * share one clamp. Store and Restore round-trip the values through a Blob as doubles under
 * matching keys.
 */
using Plukit.Base;
using Dornenor.Core;

namespace Dornenor.Player
{
    internal sealed class PlayerCameraParameters
    {
        internal PlayerCameraParameters()
        {
            ShoulderFactor = Constants.ShoulderFactor;
            FieldOfView = Constants.FieldOfView;
            ShoulderHeight = Constants.ShoulderHeight;
            ShoulderOffset = Constants.ShoulderOffset;
        }

        public float ShoulderFactor { get; private set; }
        public float ShoulderHeight { get; private set; }
        public float ShoulderOffset { get; private set; }
        public float FieldOfView { get; private set; }

        public void ApplyShoulderFactorFactor(float zoomFactor)
        {
            // Each step moves the factor by a tenth of zoomFactor. For example, a factor of 0.5
            // with zoomFactor 2 gives (5 + 2) / 10 = 0.7. The result is kept within 0 to 1.
            ShoulderFactor = ((ShoulderFactor * 10f + zoomFactor) / 10f).Clamp(0f, 1f);
        }

        public void ApplyShoulderHeight(float value)
        {
            // Height is kept between -10 and 10.
            ShoulderHeight = value.Clamp(-10f, 10f);
        }

        public void ApplyShoulderFactorValue(float value)
        {
            ShoulderFactor = value.Clamp(0f, 1f);
        }

        public void ApplyShoulderOffset(float value)
        {
            // Offset is kept between -1 and 1.
            ShoulderOffset = value.Clamp(-1f, 1f);
        }

        public void ApplyFieldOfViewFactor(float factor)
        {
            // The step is added to the current value. For example, 175 plus 10 is clamped to 179.
            ApplyFieldOfViewValue(FieldOfView + factor);
        }

        public void ApplyFieldOfViewValue(float value)
        {
            FieldOfView = value.Clamp(0.1f, 179f);
        }

        public void Store(Blob blob)
        {
            blob.SetDouble("shoulderFactor", ShoulderFactor);
            blob.SetDouble("fieldOfView", FieldOfView);
            blob.SetDouble("shoulderHeight", ShoulderHeight);
            blob.SetDouble("shoulderOffset", ShoulderOffset);
        }

        /// <summary>
        /// Values are assigned as read and skip the clamps applied by the Apply methods. The key
        /// names must match those written by Store.
        /// </summary>
        public void Restore(Blob blob)
        {
            FieldOfView = (float)blob.GetDouble("fieldOfView");
            ShoulderFactor = (float)blob.GetDouble("shoulderFactor");
            ShoulderHeight = (float)blob.GetDouble("shoulderHeight");
            ShoulderOffset = (float)blob.GetDouble("shoulderOffset");
        }
    }
}
