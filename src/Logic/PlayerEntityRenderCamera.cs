/*
 * UpdateCamera computes the player camera for a render timestep. Position and heading come either
 * from a cinematic read of the player logic or from the avatar's historical data. From there it
 * derives a shoulder offset, blends map-mode transitions through a private CinematicCamera, pulls
 * the camera in with a collision sweep, and spring-smooths vertical motion. It then builds the
 * look-through matrix and the forward and up vectors. The accessors only return what the last
 * UpdateCamera stored. UpdateCamera also writes look state into ClientContext.UserInput and
 * toggles RenderHeadsInMapMode on the player facade.
 */
using System;
using Microsoft.Xna.Framework;
using Plukit.Base;
using Dornenor.Client;
using Dornenor.Core;
using Dornenor.Player;

namespace Dornenor.Logic {
	public class PlayerEntityRenderCamera {
		/// <summary>
		/// View matrix: a translation by minus _cameraOffset, then the heading rotation;
		/// CameraLookThrough multiplies it with the caller's matrix.
		/// </summary>
		private Matrix4F _cameraLookThrough;
		private Vector3F _cameraOffset;
		private Vector3D _entityPosition;
		/// <summary>
		/// Spring-filtered entity Y, kept within CameraYDeltaRange of the true Y.
		/// </summary>
		private double _smoothedY;
		private bool _lookThroughEyes;
		private float _fieldOfView;

		public Vector3F AdditionalOffset;
		private Vector3F _cameraForward;
		private Vector3F _selfieCameraForward;
		private Vector3F _cameraUp;

		private EntityUniverseFacade.CollideQuery _cameraCacheQuery;
		private EntityUniverseFacade.CollideResult _cameraCacheResult;

		private CinematicCamera _mapCamera = new CinematicCamera();
		/// <summary>
		/// Linear blend of the two shoulder offsets by field of view clamped to 0..90: 45 gives the
		/// midpoint, and 120 gives the maximum.
		/// </summary>
		private Vector3F CalcShoulderCameraGoal(float fov) {
			var cameraMin = Constants.CameraShoulderOffsetMin;
			var cameraMax = Constants.CameraShoulderOffsetMax;

			var clamped = fov.Clamp(0, 90f) / 90f;
			var goalCameraPosition = (cameraMax * clamped) + (cameraMin * (1 - clamped));

			return goalCameraPosition;
		}

		private readonly Spring _ySmoother = new Spring();
		private Timestep _prevSmoothingRenderTimestep;

		private Heading _lastMapHeading = new Heading();
		/// <summary>
		/// Set when a map transition starts, so that its first frame only records _lastMapHeading
		/// and adds no heading change.
		/// </summary>
		private bool _firstMapFrame = false;
		private bool _selfieMode;
		private MapMode _mapMode;

		public bool LookingThroughEyes() {
			return _lookThroughEyes;
		}

		public Vector3D EntityPosition() {
			return _entityPosition;
		}

		public float FieldOfView() {
			return _fieldOfView;
		}

		public void CameraLookThrough(ref Matrix4F matrix, out Matrix4F result) {
			Matrix4F.Multiply(ref _cameraLookThrough, ref matrix, out result);
		}

		public Vector3F CameraOffset() {
			return _cameraOffset;
		}

		public Vector3F TrueCameraForward() {
			return _cameraForward;
		}

		/// <summary>
		/// The selfie forward is the true forward with X and Z negated.
		/// </summary>
		public Vector3F VisualCameraForward() {
			if (_selfieMode) {
				return _selfieCameraForward;
			} else {
				return _cameraForward;
			}
		}

		public Vector3F CameraUp() {
			return _cameraUp;
		}

		public void UpdateCamera(
			EntityUniverseFacade facade,
			Heading heading,
			Entity entity,
			AvatarController avatarController,
			Timestep renderTimestep) {
			var playerLogic = entity.PlayerEntityLogic;
			Heading viewHeading;
			var inverseHeading = heading.Invert();
			var headingInverseMatrix = inverseHeading.ToMatrix();

			_selfieMode = ClientContext.PlayerFacade.IsInSelfieMode;

			if (playerLogic.LockedCameraHeading && avatarController.LockedHeading.HasValue) {
				ClientContext.UserInput.SetLockedLook(avatarController.LockedHeading.Value.ToControl());
			} else {
				ClientContext.UserInput.ClearLockedLook();
			}

			Vector3D entityPosition;

			float cinimaticVerticalFactor;
			var cinematic = playerLogic.ReadCamera(renderTimestep, out entityPosition, out viewHeading, out cinimaticVerticalFactor);

			// Cinematic frames take the field of view from the cinematic read and look through the
			// eyes. They also reset _smoothedY to the entity, so smoothing resumes without a jump.
			// _cameraOffset keeps its previous value.
			if (cinematic) {
				_fieldOfView = cinimaticVerticalFactor;
				_lookThroughEyes = true;
				_smoothedY = entityPosition.Y;
			} else {
				var cameraParameters = entity.PlayerEntityLogic.CameraParameters;
				_fieldOfView = cameraParameters.FieldOfView;
				var originalOffset = new Vector3F(0, 0.71875f, Constants.FPSCameraZOffset);
				var headTilt = Vector3F.Transform(originalOffset, ref headingInverseMatrix);
				var fpsZCollisionOffset = Vector3D.Transform(new Vector3D(0, 0, Constants.FPSCameraZCollisionOffset), ref headingInverseMatrix);
				var offset = CalcShoulderCameraGoal(_fieldOfView) + Vector3F.Up * (0.1f * cameraParameters.ShoulderHeight);

				{
					// Example: an inverse heading Y of -π/2 gives delta -0.2, which scales the
					// offset by 0.8.
					if (inverseHeading.Y < 0) {
						var delta = inverseHeading.Y / MathHelper.Pi * 0.4f;
						offset *= 1f + delta;
					}
				}

				// Selfie mode shifts the offset 0.5 down and 5 + 0.2 × ShoulderFactor along
				// negative Z instead of scaling it by ShoulderFactor.
				if (_selfieMode) {
					offset += new Vector3F(0, -0.5f, -5f + -cameraParameters.ShoulderFactor * 0.2f);
				} else {
					offset *= cameraParameters.ShoulderFactor;
				}

				Vector3D pos;
				Vector3D vel;
				Nullable<Vector3I> collideCenter;

				avatarController.ReadHistoricalData(renderTimestep, out pos, out vel, out viewHeading, out collideCenter);

				if (avatarController.IsSwimming()) {
					pos += Constants.SwimEyeOffset;
				}

				entityPosition = pos;

				var origin = pos + headTilt.ToVector3D() + fpsZCollisionOffset;

				var inMapMode = ClientContext.PlayerFacade.IsInMapMode;
				// Fainted or sleeping players are always treated as out of map mode.
				if (playerLogic.IsFainted() || playerLogic.IsSleeping()) {
					inMapMode = false;
				}

				// Entering or leaving map mode builds a fresh two-keyframe camera once, from the
				// current offset and heading to the target view, and flips _mapMode so this isn't
				// repeated.
				if (inMapMode && _mapMode == MapMode.Normal) {
					_mapCamera = new CinematicCamera();
					_mapCamera.SetSticky(true);
					_mapCamera.AddKeyframe(CameraOffset().ToVector3D(), heading, _fieldOfView, cameraParameters.ShoulderFactor);
					_mapCamera.AddKeyframe(Constants.MapViewOffset.ToVector3D(), new Heading(heading.X, Constants.MapViewHeadingVertical), _fieldOfView, cameraParameters.ShoulderFactor);
					_mapCamera.StartPlayback(500000, renderTimestep - 1000000, false);
					_mapMode = MapMode.Map;
					_firstMapFrame = true;
				}

				if (!inMapMode && _mapMode == MapMode.Map) {
					_mapCamera = new CinematicCamera();
					_mapCamera.AddKeyframe(CameraOffset().ToVector3D(), heading, _fieldOfView, cameraParameters.ShoulderFactor);
					_mapCamera.AddKeyframe(Vector3D.Zero, new Heading(heading.X, 0), _fieldOfView, cameraParameters.ShoulderFactor);
					_mapCamera.StartPlayback(400000, renderTimestep - 1000000, false);
					_mapMode = MapMode.Normal;
					_firstMapFrame = true;
				}

				var cinematicOffset = Vector3D.Zero;
				Vector3D cinematicEntityPosition;
				Heading cinematicEntityHeading;
				float cinematicFieldOfView;
				float cinematicShoulderFactor;

				// While the transition plays, the heading change between its frames is added to
				// the player's heading and clamped to ±MapViewHeadingVertical. The result is
				// pushed back into UserInput, so the user keeps looking around during the tilt.
				if (_mapCamera.ReadCamera(renderTimestep, out cinematicEntityPosition, out cinematicEntityHeading, out cinematicFieldOfView, out cinematicShoulderFactor)) {
					if (_firstMapFrame) {
						_lastMapHeading = cinematicEntityHeading;
						_firstMapFrame = false;
					}

					if (!_mapCamera.Finished) {
						var mapHeadingOffset = cinematicEntityHeading - _lastMapHeading;
						heading += mapHeadingOffset;
						heading.Y = MathHelper.Clamp(heading.Y, -Constants.MapViewHeadingVertical, Constants.MapViewHeadingVertical);
					}

					_lastMapHeading = cinematicEntityHeading;
					ClientContext.UserInput.SetLook(heading.ToControl());
					cinematicOffset += cinematicEntityPosition._0Y0();
				}

				// mapAlpha is the share of the map view height reached. In Map mode the flag turns
				// on above 0.5, and in Normal mode it turns off below 0.5, so it flips midway
				// through each transition.
				var mapAlpha = cinematicOffset.Y / Constants.MapViewOffset.Y;
				if (_mapMode == MapMode.Map && mapAlpha > 0.5) {
					ClientContext.PlayerFacade.RenderHeadsInMapMode = true;
				}
				if ((_mapMode == MapMode.Normal) && mapAlpha < 0.5) {
					ClientContext.PlayerFacade.RenderHeadsInMapMode = false;
				}

				// Holds the plain length of the cinematic offset; it is added to the shoulder
				// offset length to choose between third person and the eyes.
				var lengthSquared = cinematicOffset.Length();
				double fpsThreshold = Constants.DistanceToSwitchToFpsThreshold;
				if (_selfieMode) {
					fpsThreshold = Constants.DistanceToSwitchToSelfieFpsThreshold;
				}
				if (offset.Length() + lengthSquared > fpsThreshold) {
					var extraCameraOffset = Vector3F.Transform(offset + cameraParameters.ShoulderOffset * Vector3F.Right, ref headingInverseMatrix);
					// The collision sweep runs only when ShoulderFactor plus that length is at
					// most 3. It moves a 0.6 sphere from the eye point toward the goal, and the
					// hit point minus the Z collision offset becomes the camera offset.
					if (cameraParameters.ShoulderFactor + lengthSquared <= 3) {
						var collisionSphere = Shape.MakeSphere(Vector3D.Zero, 0.6);
						var focusCollisionSphere = Shape.MakeSphere(Vector3D.Zero, 0.3);
						var goal = entityPosition + extraCameraOffset.ToVector3D() + cinematicOffset;

						Vector3D result;

						facade.CollideCamera(
							origin,
							goal,
							collisionSphere,
							focusCollisionSphere,
							avatarController.Physics.RegionChunkTag,
							ChunkFetchKind.PlayerAction,
							EntityId.NullEntityId,
							ref _cameraCacheQuery,
							ref _cameraCacheResult,
							out result);

						result -= fpsZCollisionOffset;
						_cameraOffset = (result - entityPosition).ToVector3F();
					} else {
						_cameraOffset = extraCameraOffset + cinematicOffset.ToVector3F();
					}

					// A camera pulled in close by collision still switches to the eyes; selfie
					// mode later forces this off.
					_lookThroughEyes = _cameraOffset.Length() + fpsZCollisionOffset.Length() <= Constants.DistanceToSwitchToFpsThreshold;
				} else {
					_lookThroughEyes = true;
					_cameraOffset = headTilt;
				}


				// Smoothing runs only when render time has advanced, and a gap counts as at most
				// 0.5 s: going from 1,000,000 to 3,000,000 µs is processed as 0.5, not 2.
				if (_prevSmoothingRenderTimestep < renderTimestep) {
					var timeDifferenceInSeconds = (renderTimestep - _prevSmoothingRenderTimestep) / 1000000.00000;
					if (timeDifferenceInSeconds > 0.5) {
						timeDifferenceInSeconds = 0.5;
					}

					_ySmoother.Process(ref _smoothedY, entityPosition.Y, timeDifferenceInSeconds);
					_smoothedY = (_smoothedY - entityPosition.Y).Clamp(-Constants.CameraYDeltaRange, Constants.CameraYDeltaRange) + entityPosition.Y;
					_prevSmoothingRenderTimestep = renderTimestep;
				}
				// The camera trails the entity vertically by the smoothed lag.
				_cameraOffset += new Vector3F(0, (float)(_smoothedY - entityPosition.Y), 0);
			}

			_entityPosition = entityPosition;

			// Forward and up come from rotating by -heading.Y about X, then by -heading.X about Y.
			var viewHeadingInverse = Matrix4F.CreateRotationY(-heading.X);
			var viewHeadingXInverse = Matrix4F.CreateRotationX(-(heading.Y));
			Matrix4F headTransInverse;
			Matrix4F.Multiply(ref viewHeadingXInverse, ref viewHeadingInverse, out headTransInverse);

			_cameraForward = Vector3F.Transform(Vector3F.Forward, ref headTransInverse);
			_selfieCameraForward = _cameraForward;
			_selfieCameraForward.X *= -1;
			_selfieCameraForward.Z *= -1;
			_cameraUp = Vector3F.Transform(Vector3F.Up, ref headTransInverse);

			var viewHeadingRot = Matrix4F.CreateRotationY(heading.X);
			var viewHeadingXRot = Matrix4F.CreateRotationX(heading.Y);
			// headingInverseMatrix is reused here to hold the forward heading rotation that the
			// view matrix applies after the translation.
			headingInverseMatrix = Matrix4F.Multiply(viewHeadingRot, viewHeadingXRot);

			var offsetInverse = Matrix4F.CreateTranslation(-_cameraOffset);
			if (_selfieMode) {
				// Selfie view adds a half turn about Y and never counts as looking through the
				// eyes.
				offsetInverse = Matrix4F.Multiply(offsetInverse, Matrix4F.CreateRotationY(3.14159f));
				_lookThroughEyes = false;
			}
			_cameraLookThrough = Matrix4F.Multiply(offsetInverse, headingInverseMatrix);
		}
	}
}
