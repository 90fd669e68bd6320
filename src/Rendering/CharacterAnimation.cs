/*
 * Keeps the per-frame animation state of one character: smoothed body heading, lean, walk cycle,
 * the idle-to-moving blend, the chosen animation names, and the head and torso look rotations.
 * RenderUpdate is the only public method and fixes the order of work. It stores the face heading,
 * then DetermineWalkHeading smooths the body direction and measures its turn.
 * DetermineWalkAnimation then uses that direction and turn to advance the cycle and pick
 * animations. Last, DetermineLookAt splits the remaining face-versus-body difference between head
 * and torso. The fields carry smoothing state from one call to the next.
 */
using System;
using Plukit.Base;
using Dornenor.Characters;
using Dornenor.Core;

namespace Dornenor.Rendering {
	public sealed class CharacterAnimation {

		/// <summary>
		/// Unit body direction that is blended each update first toward the look direction and then
		/// toward the movement.
		/// </summary>
		private Vector3D _smoothedBodyDirection;
		/// <summary>
		/// Radians turned between the previous body heading and the new smoothed direction, taken
		/// as the acos of their dot product; acos gives NaN if rounding pushes the dot product past
		/// 1.
		/// </summary>
		private double _angularVelocity;

		public float WalkRunFactor;
		/// <summary>
		/// Running total of stride cycles: its fractional part becomes WalkCyclePhase and its
		/// integer part seeds the choice of animation variant.
		/// </summary>
		public double WalkCycle;
		public float WalkCyclePhase;
		public float MovingFactor;
		public Heading FaceHeading;
		public Heading BodyHeading;
		public float WalkLean;

		public Heading LookHeadingDelta;
		public Matrix4F HeadMatrixAdjustment;
		public Matrix4F TorsoMatrixAdjustment;

		public CharacterAnimationParameters Parameters {
			get;
			private set;
		}

		public CharacterAnimation(CharacterAnimationParameters parameters) {
			this.Parameters = parameters;
		}

		public string WalkAnimationLower {
			get;
			private set;
		}

		public string WalkAnimationUpper {
			get;
			private set;
		}

		public string RunAnimationLower {
			get;
			private set;
		}

		public string RunAnimationUpper {
			get;
			private set;
		}

		public void RenderUpdate(
			Vector3D velocity,
			Heading heading,
			Heading? lockedHeading,
			bool suppressHead,
			bool swimming,
			CharacterPersonality personality,
			bool leftHanded,
			bool paused,
			int updateSteps) {
			this.FaceHeading = heading;
			this.DetermineWalkHeading(velocity, lockedHeading);
			this.DetermineWalkAnimation(velocity, personality, swimming, paused, updateSteps);
			this.DetermineLookAt(heading, suppressHead, leftHanded);
		}

		private void DetermineWalkHeading(Vector3D velocity, Heading? lockedHeading) {
			// Speed is taken before normalizing because normalizing discards the magnitude; it is
			// reapplied in the second blend so faster movement pulls the body harder.
			var speed = (float)velocity.Length();
			velocity = velocity.Normalized();
			var lookDirection = this.FaceHeading.LeftRight().ToVector();
			// A locked heading replaces the face heading as the look direction; only its LeftRight
			// component is used in either case.
			if (lockedHeading != null) {
				var lh = (Heading)lockedHeading;
				lh = lh.LeftRight();
				lookDirection = lh.ToVector();
			}
			// Each blend step is renormalized, so the direction stays unit length and each
			// weighting acts relative to it; while standing still, with a factor of 0.1 the
			// direction moves about a tenth of the way toward the look direction per update.
			this._smoothedBodyDirection = (this._smoothedBodyDirection + (lookDirection * Constants.BodyHeadingLookSmoothingFactor)).Normalized();
			this._smoothedBodyDirection = (this._smoothedBodyDirection + (velocity * speed * Constants.BodyHeadingLookSmoothingFactor)).Normalized();

			var previousBodyHeading = this.BodyHeading;
			var previousBodyDirection = this.BodyHeading.ToVector().X0Z().Normalized();
			var currentBodyDirection = this._smoothedBodyDirection.X0Z().Normalized();
			// X0Z drops the vertical part of both directions, so climbing or falling does not
			// count as turning.
			this._angularVelocity = Math.Acos(Vector3D.Dot(previousBodyDirection, currentBodyDirection));

			this.BodyHeading = Heading.FromVector(this._smoothedBodyDirection);
			// Lean is the yaw change times the lean scalar, wrapped into -π..π and clamped to the
			// maximum lean; a wrap-aware interpolation then eases WalkLean toward it without
			// jumping across ±π.
			var lean = (((this.BodyHeading - previousBodyHeading).X * Constants.PlayerAnimationLeanScalar).Wrap(-Math.PI, Math.PI)).Clamp(-Constants.PlayerAnimationMaxLeanAngle, Constants.PlayerAnimationMaxLeanAngle);
			this.WalkLean = Interpolation.LinearWrap(Constants.PlayerAnimationLeanSmoothing, this.WalkLean, (float)lean, -(float)Math.PI, (float)Math.PI);
		}

		private void DetermineLookAt(Heading heading, bool suppressHead, bool leftHanded) {
			var bodyHeading = this.BodyHeading;
			// This is a local copy of the body heading with its pitch scaled by -0.3; BodyHeading
			// itself is unchanged.
			bodyHeading.Y *= -0.3f;
			var headDelta = heading - bodyHeading;
			// A suppressed head yields a zero target, so LookHeadingDelta eases back to neutral
			// through the lerp below instead of snapping.
			if (suppressHead) headDelta = Heading.Zero;
			headDelta.Y = (headDelta.Y).Clamp(
				(float)Math.PI * Constants.PlayerAnimationLookDeltaYRange[0],
				(float)Math.PI * Constants.PlayerAnimationLookDeltaYRange[1]);

			// Yaw outside the allowed range is reset to zero rather than clamped, so looking too
			// far to the side turns the head back to centre; pitch, by contrast, is clamped.
			if (headDelta.X > Math.PI * Constants.PlayerAnimationLookDeltaXRange[1]) headDelta.X = 0.0f;
			if (headDelta.X < Math.PI * Constants.PlayerAnimationLookDeltaXRange[0]) headDelta.X = 0.0f;

			this.LookHeadingDelta = Heading.Lerp(this.LookHeadingDelta, headDelta, Constants.PlayerAnimationLookDeltaSmoothing);
			var lookDelta = new Vector2F(
				this.LookHeadingDelta.X * Constants.PlayerAnimationLookXFactor,
				-this.LookHeadingDelta.Y * Constants.PlayerAnimationLookYFactor + Constants.PlayerAnimationLookYBias);
			// The torso takes a share of the look rotation and the head keeps the rest; with a
			// torso factor of 0.3 and a yaw of 1.0, the torso turns 0.3 and the head 0.7.
			var torsoRotation = new Vector2F(
				lookDelta.X * Constants.PlayerAnimationLookDeltaTorsoRotationXFactor,
				lookDelta.Y * Constants.PlayerAnimationLookDeltaTorsoRotationYFactor);
			lookDelta -= torsoRotation;

			// Left-handed characters have the yaw sign mirrored for both head and torso, while
			// pitch is unchanged.
			if (!leftHanded) {
				this.HeadMatrixAdjustment = Matrix4F.CreateRotationXThenY(lookDelta.Y, lookDelta.X);
				this.TorsoMatrixAdjustment = Matrix4F.CreateRotationXThenY(torsoRotation.Y, torsoRotation.X);
			} else {
				this.HeadMatrixAdjustment = Matrix4F.CreateRotationXThenY(lookDelta.Y, -lookDelta.X);
				this.TorsoMatrixAdjustment = Matrix4F.CreateRotationXThenY(torsoRotation.Y, -torsoRotation.X);
			}
		}

		private void DetermineWalkAnimation(
			Vector3D velocity,
			CharacterPersonality personality,
			bool swimming,
			bool paused,
			int updateSteps) {
			// A negative dot product with the smoothed body direction means moving against the
			// facing; the flag is passed to Negate when the cycle advance is computed.
			var backwards = Vector3D.Dot(velocity, this._smoothedBodyDirection) < 0;
			var turnDistance = Math.Abs(this._angularVelocity) * Constants.PlayerAnimationWalkDistancePerRadian;
			var distance = velocity.XZ().Length();

			// When turning on the spot with no horizontal movement, the turn distance stands in
			// for movement so the legs step; the NaN check screens out an undefined acos result.
			if (!double.IsNaN(turnDistance) && turnDistance > Constants.PlayerAnimationMinTurnSpeed && distance == 0.0) {
				distance += turnDistance;
			}

			// Yields 0 at or below MaxWalkingSpeed and 1 at or above MinRunningSpeed; with 2 and 4
			// as those limits, a distance of 3 gives 0.5.
			this.WalkRunFactor = ((float)distance).ClampedInverseLerp(this.Parameters.MaxWalkingSpeed, this.Parameters.MinRunningSpeed);

			var cycleMoveAmount = distance.Negate(backwards) * Constants.StepUnit * updateSteps;
			// The stride length blends from walking to running length by WalkRunFactor, while
			// swimming always uses its own fixed length.
			var strideCycleLength = swimming ? this.Parameters.SwimmingStrideCycleLength : this.Parameters.WalkingStrideCycleLength.Lerp(this.Parameters.RunningStrideCycleLength, this.WalkRunFactor);
			// Example: a distance of 1 with StepUnit times updateSteps equal to 1 and a stride of
			// 2 advances the cycle by 0.5 before the jitter factor is applied.
			var newWalkCycle = cycleMoveAmount / strideCycleLength;
			newWalkCycle *= this.Parameters.AnimationJitterFactor;

			// A pause freezes the cycle, but MovingFactor below still eases as usual.
			if (paused) {
				newWalkCycle = 0.0;
			}

			this.WalkCycle += newWalkCycle;
			this.WalkCyclePhase = (float)this.WalkCycle.Wrap(0.0, 1.0);

			// MovingFactor is eased once per update step, so its decay rate follows simulation
			// steps rather than rendered frames.
			for (var i = 0; i < updateSteps; i++) {
				if (distance > Constants.PlayerAnimationMinWalkingSpeed) {
					this.MovingFactor = Interpolation.Linear(Constants.PlayerAnimationIdleDecay, this.MovingFactor, 1.0f);
				} else {
					this.MovingFactor = Interpolation.Linear(Constants.PlayerAnimationIdleDecay, this.MovingFactor, 0.0f);
				}
			}

			// The same whole-cycle number always hashes to the same variant, so a variant changes
			// only when a full stride completes; salts 1 and 2 keep the walk and run picks
			// independent.
			var id = (int)this.WalkCycle;

			if (swimming) {
				var swimIndex = DeterministicRandom.BadRandom(DeterministicRandom.BuildBadHash(id, 1, id), 0, personality.SwimAnimations.Length - 1);
				this.WalkAnimationLower = personality.SwimAnimations[swimIndex];
				this.RunAnimationLower = personality.SwimAnimations[swimIndex];
				this.WalkAnimationUpper = "";
				this.RunAnimationUpper = "";
			} else {
				var walkIndex = DeterministicRandom.BadRandom(DeterministicRandom.BuildBadHash(id, 1, id), 0, personality.WalkAnimations.Length - 1);
				this.WalkAnimationLower = personality.WalkAnimations[walkIndex];

				var runIndex = DeterministicRandom.BadRandom(DeterministicRandom.BuildBadHash(id, 2, id), 0, personality.RunAnimations.Length - 1);
				this.RunAnimationLower = personality.RunAnimations[runIndex];

				// The upper-body arrays are indexed with the lower-body indices, so they must line
				// up entry for entry with WalkAnimations and RunAnimations.
				if (!personality.WalkUpperAnimations.IsNullOrEmpty()) {
					this.WalkAnimationUpper = personality.WalkUpperAnimations[walkIndex];
					this.RunAnimationUpper = personality.RunUpperAnimations[runIndex];
				}
			}
		}
	}
}
