/*
 * Holds the tunable numbers for a character's walk, run and swim animation, with value equality
 * and blob persistence. Store writes each field as a double under its own key and Restore reads
 * each one back as a float; the two persistence methods only forward to these. Restore falls back
 * to the walking stride length when no swimming stride was stored, so that field must be read
 * after WalkingStrideCycleLength.
 */
using System;
using Plukit.Base;

namespace Dornenor.Rendering {

	public struct CharacterAnimationParameters : IEquatable<CharacterAnimationParameters> {
		public float MaxWalkingSpeed;
		public float MinRunningSpeed;
		public float RunningStrideCycleLength;
		public float WalkingStrideCycleLength;
		public float SwimmingStrideCycleLength;
		public float AnimationJitterFactor;

		/// <summary>
		/// Compares all six fields with exact float equality; widening to double and narrowing back
		/// is exact for floats, so a stored and restored copy compares equal.
		/// </summary>
		public bool Equals(CharacterAnimationParameters other) {
			return this.MaxWalkingSpeed == other.MaxWalkingSpeed
			       && this.MinRunningSpeed == other.MinRunningSpeed
			       && this.RunningStrideCycleLength == other.RunningStrideCycleLength
			       && this.WalkingStrideCycleLength == other.WalkingStrideCycleLength
			       && this.SwimmingStrideCycleLength == other.SwimmingStrideCycleLength
			       && this.AnimationJitterFactor == other.AnimationJitterFactor;
		}

		public void Store(Blob blob) {
			blob.SetDouble("MaxWalkingSpeed", this.MaxWalkingSpeed);
			blob.SetDouble("MinRunningSpeed", this.MinRunningSpeed);
			blob.SetDouble("RunningStrideCycleLength", this.RunningStrideCycleLength);
			blob.SetDouble("WalkingStrideCycleLength", this.WalkingStrideCycleLength);
			blob.SetDouble("SwimmingStrideCycleLength", this.SwimmingStrideCycleLength);
			blob.SetDouble("AnimationJitterFactor", this.AnimationJitterFactor);
		}

		public void Restore(Blob blob) {
			this.MaxWalkingSpeed = (float)blob.GetDouble("MaxWalkingSpeed");
			this.MinRunningSpeed = (float)blob.GetDouble("MinRunningSpeed");
			this.RunningStrideCycleLength = (float)blob.GetDouble("RunningStrideCycleLength");
			this.WalkingStrideCycleLength = (float)blob.GetDouble("WalkingStrideCycleLength");
			// The default-value overload lets blobs written without a swimming stride still
			// restore, reusing the walking stride that was just read.
			this.SwimmingStrideCycleLength = (float)blob.GetDouble("SwimmingStrideCycleLength", this.WalkingStrideCycleLength);
			this.AnimationJitterFactor = (float)blob.GetDouble("AnimationJitterFactor");
		}

		public void StorePersistenceData(Blob blob) {
			this.Store(blob);
		}

		public void RestorePersistenceData(Blob blob) {
			this.Restore(blob);
		}
	}

}
