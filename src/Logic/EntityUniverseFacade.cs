/*
 * Provides tile collision, sweep-and-slide movement, camera pull-in and terrain and dock ray
 * picking on top of a set of abstract world-access members that subclasses implement. A movement
 * call first reads a block of raw tile ids around the move into a reused buffer. It then marches
 * and bisects toward the goal using CollideCheck and bends the velocity with CollideDeflection
 * when a contact is found. A riser pass can then lift the shape onto low steps, and a standing
 * tile is chosen. Offsets from attached or wall-pushed neighbours are folded into the overlap
 * tests and into the ray tests. Callers hold query and result structs by ref so that unchanged
 * inputs skip the work, and unreadable chunks are reported as a limbo flag instead of a trusted
 * result.
 */
using System;
using System.Collections.Generic;
using Plukit.Base;
using Dornenor.AutoTiling;
using Dornenor.Behavior.Entities;
using Dornenor.Collections;
using Dornenor.Core;
using Dornenor.Festivals;
using Dornenor.Gatherables;
using Dornenor.Items;
using Dornenor.Mail;
using Dornenor.Merchants;
using Dornenor.Player;
using Dornenor.Sky;
using Dornenor.Tiles;
using Dornenor.TileStates;
using Dornenor.TileStates.Docks;
using Dornenor.Trace;
using Dornenor.WorldGen;
using TimeStep = Plukit.Base.Timestep;

namespace Dornenor.Logic {
	
	/// <summary>
	/// Abstract base: the collision and ray code below is concrete and relies on the abstract tile
	/// and entity readers declared further down, so a subclass supplies world access and inherits
	/// the physics.
	/// </summary>
	public abstract class EntityUniverseFacade : ItemFacade, IReadTileFacade {
		/// <summary>
		/// Upper bound on sweep-and-deflect rounds per move. After five slides the last free
		/// position reached is kept, even if the goal was not reached.
		/// </summary>
		private const int TriesCount = 5;
		/// <summary>
		/// Number of halving steps in each bisection. Twelve halvings resolve a contact to 1/4096
		/// of the searched span, unless the TrivialLength cutoff stops the search earlier.
		/// </summary>
		private const int StepCount = 12;
		/// <summary>
		/// Scratch buffer of raw tile ids for the current collision region, laid out x fastest,
		/// then z, then y. It only grows, and each InnerCollideMovement pass overwrites it.
		/// CollideCheck, StandingPosition and CollideDeflection read it, so they must run inside
		/// the pass that filled it.
		/// </summary>
		private uint[] _collisionTilesCache;
		public abstract TimeStep Step { get; }
		protected abstract bool ReadTiles(Lyst<Vector3I> positions, Lyst<Tile> tilesResult, ChunkFetch chunkScratch, TileAccessFlags accessFlags, ChunkFetchKind kind, EntityId entityId);
		/// <summary>
		/// Reused chunk-fetch scratch passed to ReadTileIds and ReadTiles.
		/// </summary>
		private readonly ChunkFetch _chunkScratch = new ChunkFetch();

		protected abstract bool InnerEntityRayIntersect(RayD ray, double rayLimit, Entity self, out Entity entity, out Vector3D hitPoint);

		/// <summary>
		/// Cache key for a movement or camera collision. A stored result is reused while the start
		/// position, the goal, all three shapes and the world revision tag all compare equal.
		/// </summary>
		public struct CollideQuery : IEquatable<CollideQuery> {
			private Shape _boundingShape;
			private Shape _collisionShape;
			private Vector3D _currentPosition;
			private Vector3D _goalPosition;
			private readonly int _hashCode;
			private Shape _riserShape;
			private readonly long _worldRevision;

			public CollideQuery(Vector3D currentPosition, Vector3D goalPosition, Shape boundingShape, Shape riserShape,
				Shape collisionShape,
				long worldRevision) {
				_currentPosition = currentPosition;
				_goalPosition = goalPosition;
				_boundingShape = boundingShape;
				_riserShape = riserShape;
				_collisionShape = collisionShape;
				_worldRevision = worldRevision;
				// The hash mixes only the revision and the start position. The goal and the shapes
				// are compared in Equals, so queries that differ only there share a hash but are
				// still told apart.
				_hashCode = _worldRevision.GetHashCode() ^ (_currentPosition.GetHashCode() << 5);
			}

			public bool Equals(CollideQuery other) {
				return other._worldRevision == _worldRevision &&
					other._currentPosition == _currentPosition && other._goalPosition == _goalPosition &&
					other._boundingShape == _boundingShape && other._riserShape == _riserShape &&
					other._collisionShape == _collisionShape;
			}

			public override bool Equals(object obj) {
				return Equals((CollideQuery)obj);
			}

			public override int GetHashCode() {
				return _hashCode;
			}

			public override string ToString() {
				return string.Concat(_currentPosition, ":", _goalPosition, ":", _worldRevision);
			}

		}

		/// <summary>
		/// Output of a collision pass. Stuck means the shape overlapped tiles at its start
		/// position. Limbo means a needed tile could not be read, so the position is not reliable.
		/// StandingPosition is the tile chosen as support, when one was found.
		/// </summary>
		public struct CollideResult {
			public Vector3D AdjustedPosition;
			public Vector3D AdjustedVelocity;
			public readonly bool Limbo;
			public readonly bool Stuck;
			public Vector3I? StandingPosition;

			public CollideResult(Vector3D adjustedPosition, Vector3D adjustedVelocity, bool stuck, bool limbo, Vector3I? standingPosition) {
				AdjustedPosition = adjustedPosition;
				AdjustedVelocity = adjustedVelocity;
				Stuck = stuck;
				Limbo = limbo;
				StandingPosition = standingPosition;
			}
		}

		/// <summary>
		/// Resolves one movement step into cacheResult. The full pass runs only when the new query
		/// differs from cacheQuery; otherwise the earlier result is left in place. forceRise is
		/// read by the riser pass and may be cleared there.
		/// </summary>
		public void CollideMovement(Vector3D currentPosition, Vector3D goalPosition, Shape boundingShape, Shape riserShape, Shape collisionShape, long tag,
			bool improveStandingPosition, ChunkFetchKind kind, EntityId entityId, ref CollideQuery cacheQuery, ref CollideResult cacheResult, ref bool forceRise) {
			CollideQuery query = new CollideQuery(currentPosition, goalPosition,
				boundingShape, riserShape, collisionShape, tag);
			if(!query.Equals(cacheQuery)){
				Vector3D adjustedPosition;
				Vector3D adjustedVelocity;
				bool stuck;
				bool limbo;
				Vector3I? standingPosition;
				InnerCollideMovement(currentPosition, goalPosition, boundingShape, riserShape,
					collisionShape, true, improveStandingPosition, true, kind, entityId, ref forceRise,
					out adjustedPosition, out adjustedVelocity, out stuck, out limbo, out standingPosition);
				cacheResult = new CollideResult(adjustedPosition, adjustedVelocity, stuck, limbo, standingPosition);
				// A limbo result is stored but its query is not. The next call with the same
				// inputs therefore recomputes, instead of reusing a result built from unreadable
				// tiles.
				if(!limbo) cacheQuery = query;
			}
		}

		/// <summary>
		/// Pulls the camera back along the line from the entity to the desired camera spot. There
		/// is no speed clamp, no deflection and no riser pass, so the camera stops at the first
		/// contact instead of sliding along it.
		/// </summary>
		public void CollideCamera(Vector3D entityPosition, Vector3D cameraGoalPosition, Shape boundingShape, Shape collisionShape,
			long tag, ChunkFetchKind kind, EntityId entityId, ref CollideQuery cacheQuery, ref CollideResult cacheResult, out Vector3D adjustedPosition) {
			// The cache key holds a zero-size box in the riser slot, while the pass itself
			// receives an empty Shape. The key only has to stay the same between camera calls for
			// the cache to hit.
			CollideQuery query = new CollideQuery(entityPosition, cameraGoalPosition,
				boundingShape, Shape.MakeCenteredBox(Vector3D.Zero, Vector3D.Zero), collisionShape, tag);
			if(!query.Equals(cacheQuery)){
				Vector3D adjustedVelocity;
				bool stuck;
				bool limbo;
				Vector3I? standingPosition;
				bool dummy = false;
				InnerCollideMovement(entityPosition, cameraGoalPosition, boundingShape, new Shape(), collisionShape, false,
					false, false, kind, entityId, ref dummy, out adjustedPosition, out adjustedVelocity, out stuck, out limbo, out standingPosition);
				cacheResult = new CollideResult(adjustedPosition, adjustedVelocity, stuck, limbo, standingPosition);
				if(!limbo) cacheQuery = query;
			}
			// Read back from the cache, so a cache hit and a fresh computation both return the
			// position.
			adjustedPosition = cacheResult.AdjustedPosition;
		}

		/// <summary>
		/// Core sweep, in order: optionally clamp the move to one unit, read tile ids for a padded
		/// region, and test for overlap at the start. Then march and bisect toward the goal,
		/// deflect and retry up to TriesCount times, lift onto risers, and pick a standing tile.
		/// The out values are the final position, the velocity after deflections, and the stuck,
		/// limbo and standing results.
		/// </summary>
		private void InnerCollideMovement(Vector3D currentPosition, Vector3D goalPosition, Shape boundingShape, Shape riserShape, Shape collisionShape,
			bool deflection, bool improveStandingPosition, bool clampSpeed, ChunkFetchKind kind, EntityId entityId, ref bool forceRise,
			out Vector3D adjustedPosition, out Vector3D adjustedVelocity, out bool stuck, out bool limbo, out Vector3I? standingPosition) {
			// A NaN would poison the region bounds and every distance comparison below, so it is
			// rejected with an exception.
			if(currentPosition.IsNan()) throw new Exception("CurrentPosition is not allowed to be NaN");
			if(goalPosition.IsNan()) throw new Exception("GoalPosition is not allowed to be NaN");

			// Moves longer than one unit are shortened to exactly one unit in the same direction.
			// For example, a delta of (3,0,4), length 5, becomes (0.6,0,0.8).
			if(clampSpeed && (goalPosition - currentPosition).LengthSquared() > 1.0) {
				Vector3D n = (goalPosition - currentPosition).Normalized();
				goalPosition = currentPosition + n;
			}

			// Defaults for the no-move case. They are also what a limbo return leaves in place,
			// with the position equal to the possibly clamped goal.
			adjustedPosition = goalPosition;
			adjustedVelocity = goalPosition - currentPosition;

			// Snapshot of the start position and the requested velocity. These are used later to
			// detect a move that made no progress and to size the riser lift.
			Vector3D adjustedPositionB = currentPosition;
			Vector3D adjustedVelocityB = adjustedVelocity;

			limbo = false;
			stuck = false;
			standingPosition = null;

			// The read region spans the start and the goal, plus the shape's extent, plus 1.55 of
			// padding on each side. Deflected retries and the per-check tile scans then stay
			// inside the buffered block.
			Vector3I minBound = Vector3I.QhFloor(Vector3D.Min(currentPosition, goalPosition) + (boundingShape.Center - boundingShape.Radius) + new Vector3D(-1.55));
			Vector3I maxBound = Vector3I.QhCeil(Vector3D.Max(currentPosition, goalPosition) + (boundingShape.Center + boundingShape.Radius) + new Vector3D(1.55));

			Vector3I regionSize = maxBound - minBound + Vector3I.One;
			int totalRegionSize = regionSize.X * regionSize.Y * regionSize.Z;

			// The buffer is reallocated only when it is too small; a larger existing buffer is
			// reused as is.
			if(_collisionTilesCache == null || _collisionTilesCache.Length < totalRegionSize) {
				_collisionTilesCache = new uint[totalRegionSize];
			}
			// If the region cannot be read, the pass ends in limbo straight away, with the
			// defaults set above.
			if(!ReadTileIds(minBound, regionSize, _collisionTilesCache, _chunkScratch, TileAccessFlags.None, kind, entityId)) {
				limbo = true;
				return;
			}

			// Holds the last tile found colliding, which CollideCheck tests first on its next
			// call. Vector3I.Zero means that no hint is set.
			Vector3I collisionCheckPositionHint = Vector3I.Zero;

			// This is true only when there is a riser shape and, per the next line, the horizontal
			// movement is negligible. It is passed to CollideDeflection as bounceSuppression, so
			// an entity resting against a step is not pushed upward by it.
			bool ignoreRisers = riserShape.Kind != ShapeKind.None;

			if(adjustedVelocityB.X * adjustedVelocityB.X + adjustedVelocityB.Z * adjustedVelocityB.Z > Constants.TrivialLengthSquared) ignoreRisers = false;

			// Overlap at the start position. A stuck entity has its velocity deflected out of the
			// overlapping tiles before the sweep, without bounce suppression.
			stuck = CollideCheck(minBound, regionSize, currentPosition, collisionShape, kind, entityId, ref collisionCheckPositionHint, ref limbo);

			if(stuck) {
				CollideDeflection(minBound, regionSize, currentPosition, collisionShape, false, kind, entityId, ref adjustedVelocity);
			}

			// The sweep starts from the start position, and adjustedPosition only advances to
			// positions that tested free.
			if(currentPosition != goalPosition) {
				adjustedPosition = currentPosition;
				// Each try sweeps from currentPosition to goalPosition. After a deflection both
				// are moved, so later tries slide along the surface that was hit.
				for(int tries = 0; tries < TriesCount; tries++) {
					Vector3D tupleVelocity = goalPosition - currentPosition;

					double streamingDistance = tupleVelocity.Length();
					Vector3D aprox = tupleVelocity.Normalized();
					Vector3D fastVal = currentPosition;
					Vector3D wake = goalPosition;

					// The march step equals the collision shape's smallest half-extent, so samples
					// are never spaced wider than the shape's thinnest half-size.
					double lowestPossibleGap = collisionShape.Radius.MinAxisLength();

					// Long moves are marched in fixed steps until the first colliding sample is
					// found. Short moves test only the goal.
					if(streamingDistance > lowestPossibleGap) {
						double tail = 0.0;
						bool reachedGoal = false;

						// fastVal ends as the last free sample and wake as the first colliding
						// one. For example, a distance of 1.0 with a gap of 0.3 tests tails 0,
						// 0.3, 0.6, 0.9 and then 1.0, because the last step is capped at the full
						// distance.
						while(true) {
							Vector3D targetChecker = currentPosition + aprox * tail;
							if(!CollideCheck(minBound, regionSize, targetChecker, collisionShape, kind, entityId, ref collisionCheckPositionHint, ref limbo)) {
								fastVal = targetChecker;
							} else {
								wake = targetChecker;
								break;
							}
							// Reaching the full distance without an overlap means the goal itself
							// is free, so the sweep ends at the goal.
							if(tail >= streamingDistance) {
								adjustedPosition = goalPosition;
								reachedGoal = true;
								break;
							}
							tail += lowestPossibleGap;
							if(tail > streamingDistance) tail = streamingDistance;
						}

						if(reachedGoal) break;
					} else {
						// A free goal ends the move. Otherwise fastVal is still the start and wake
						// is the goal, and the bisection searches that whole span.
						if(!CollideCheck(minBound, regionSize, goalPosition, collisionShape, kind, entityId, ref collisionCheckPositionHint, ref limbo)) {
							adjustedPosition = goalPosition;
							break;
						}
					}

					// Bisection on the fraction between fastVal and wake. Each step halves
					// upperBound, adds it to lowerBound, and takes it back off if the sample
					// collides. For example, free at 0.5, blocked at 0.75 and free at 0.625 leave
					// lowerBound at 0.625.
					double lowerBound = 0.0;
					double upperBound = 1.0;

					bool collided = false;

					Vector3D betterBoundary = fastVal;
					for(int index = 0; index < StepCount; index++) {
						upperBound /= 2.0;

						// The search stops once the step, measured against the whole move length,
						// drops below TrivialLength.
						if(streamingDistance * upperBound < Constants.TrivialLength) {
							break;
						}

						lowerBound += upperBound;

						Vector3D copyPosition = Vector3D.Lerp(fastVal, wake, lowerBound);
						// A blocked sample marks a real contact and becomes betterBoundary, the
						// point where the deflection normal is taken. Free samples advance
						// adjustedPosition.
						if(CollideCheck(minBound, regionSize, copyPosition, collisionShape, kind, entityId, ref collisionCheckPositionHint, ref limbo)) {
							collided = true;
							lowerBound -= upperBound;
							betterBoundary = copyPosition;
						} else {
							adjustedPosition = copyPosition;
						}
					}

					// If the bisection found no contact, or deflection is off as for the camera,
					// the retries end at the last free point.
					if(!collided || !deflection) {
						break;
					}

					// Velocity is bent at the blocking sample rather than at the free one, so the
					// shape actually overlaps the tiles whose normals are used.
					CollideDeflection(minBound, regionSize, betterBoundary, collisionShape, ignoreRisers, kind, entityId, ref adjustedVelocity);

					// The next try starts at the free point and aims along the deflected velocity
					// for the distance still left toward the old goal. For example, 0.4 remaining
					// gives a new goal 0.4 along the new direction.
					currentPosition = adjustedPosition;
					goalPosition = currentPosition + adjustedVelocity.Normalized() * (goalPosition - currentPosition).Length();
				}

				//Remove adjusting through bouncing
				if(adjustedPosition == adjustedPositionB) adjustedVelocity = Vector3D.Zero;
				else stuck = false;
			}

			//Riser
			if(riserShape.Kind != ShapeKind.None) {
				// The riser check starts from the collision hint but uses its own variable, so
				// riser hits do not overwrite the collision hint.
				Vector3I standingPositionVar = collisionCheckPositionHint;
				// Only an entity that is not stuck, and whose riser shape overlaps a tile at the
				// final position, is lifted. The riser check's hint tile becomes the standing
				// position.
				if(!stuck && CollideCheck(minBound, regionSize, adjustedPosition, riserShape, kind, entityId, ref standingPositionVar, ref limbo)) {
					standingPosition = standingPositionVar;

					Vector3D currentRiser = adjustedPosition;
					// Lift height scales with horizontal speed. A speed of 0.1 times
					// RiserVelocityMultiplier 1.5 allows 0.15 of lift. forceRise raises this to at
					// least 0.0125, even when the entity stands still.
					double finalHeight = Math.Sqrt(adjustedVelocityB.X * adjustedVelocityB.X + adjustedVelocityB.Z * adjustedVelocityB.Z) * RiserVelocityMultiplier;
					if(forceRise) finalHeight = Math.Max(0.0125f, finalHeight);
					Vector3D limit = currentRiser + new Vector3D(0.0, finalHeight, 0.0);

					double lowerBound = 0.0;
					float upperBound = 1.0f;

					// Bisects upward using the same halving scheme. A height is accepted only when
					// the riser shape still touches a tile and the collision shape is free there,
					// so the entity climbs only as far as it stays supported and unblocked.
					for(int index = 0; index < StepCount; index++) {
						upperBound /= 2.0f;

						if(finalHeight * upperBound < Constants.TrivialLength) {
							break;
						}
						
						lowerBound += upperBound;

						Vector3D testNearBound = Vector3D.Lerp(currentRiser, limit, lowerBound);

						if(CollideCheck(minBound, regionSize, testNearBound, riserShape, kind, entityId, ref standingPositionVar, ref limbo) &&
						   !CollideCheck(minBound, regionSize, testNearBound, collisionShape, kind, entityId, ref collisionCheckPositionHint, ref limbo)) {
							adjustedPosition = testNearBound;
						} else {
							lowerBound -= upperBound;
						}
					}

					// After being lifted onto a tile, the downward velocity is dropped so the
					// entity does not keep falling into that tile.
					if(adjustedVelocity.Y < 0.0) adjustedVelocity = new Vector3D(adjustedVelocity.X, 0.0, adjustedVelocity.Z);
				} else if(!stuck && forceRise) {
					forceRise = false;
				}
			}

			// Net moves shorter than TrivialLength snap back to the exact start position, so tiny
			// jitter leaves the position unchanged.
			if((adjustedPosition - adjustedPositionB).LengthSquared() < Constants.TrivialLengthSquared) {
				adjustedPosition = adjustedPositionB;
			}

			// Standing fallback: when a real requested move was fully stopped and no riser tile
			// was found, the QhFloor cell of the final position is used, and a stuck entity also
			// uses its own cell. Otherwise, when requested, a moved entity's riser tile is
			// replaced by the best-scoring supporting tile.
			if(!stuck && !limbo && !adjustedVelocityB.IsZero() && adjustedVelocity.IsZero() && !standingPosition.HasValue) {
				standingPosition = Vector3I.QhFloor(adjustedPosition);
			} else if(stuck) {
				standingPosition = Vector3I.QhFloor(adjustedPosition);
			} else if(improveStandingPosition && adjustedPosition != adjustedPositionB && standingPosition.HasValue)
				AdjustStandingPositionToBestOption(minBound, regionSize, ref standingPosition, adjustedPosition, riserShape, kind, entityId);
		}

		/// <summary>
		/// Replaces standingPosition with StandingPosition's best-scoring tile. The old value is
		/// kept when no candidate is found.
		/// </summary>
		private void AdjustStandingPositionToBestOption(Vector3I minBound, Vector3I regionSize,
			ref Vector3I? standingPosition, Vector3D adjustedPosition, Shape riserShape, ChunkFetchKind kind, EntityId entityId) {
			if(!standingPosition.HasValue) return;
			Vector3I newFloor;
			if(StandingPosition(minBound, regionSize, adjustedPosition, riserShape, kind, entityId, out newFloor)) {
				standingPosition = newFloor;
			}
		}

		/// <summary>
		/// Dispatches on the shape kind. None, or any other kind, throws, so callers must pass a
		/// sphere, cylinder or box.
		/// </summary>
		private bool CheckCollideCheck(Vector3I p, Tile t, Vector3D position, Shape collisionShape, Vector3F tileOffset) {
			if(collisionShape.Kind == ShapeKind.Sphere) return CheckCollideCheckSphere(p, t, position, collisionShape, tileOffset);
			if(collisionShape.Kind == ShapeKind.Cylinder) return CheckCollideCheckCylinder(p, t, position, collisionShape, tileOffset);
			if(collisionShape.Kind == ShapeKind.Box) return CheckCollideCheckBox(p, t, position, collisionShape, tileOffset);
			throw new Exception();
		}
	
		/// <summary>
		/// Cylinder against tile. Vertical overlap is tested against Radius.Y; horizontal overlap
		/// is a circle of Radius.X against each box's XZ rectangle. The tile's bounding box is
		/// tested first as an early exit, then each collision box.
		/// </summary>
		private bool CheckCollideCheckCylinder(Vector3I p, Tile t, Vector3D position, Shape collisionShape, Vector3F tileOffset) {
			Vector3F drawablesTileOffset;
			CollisionBoxF[] collisionBoxes;
			CollisionBoxF boundingBox;

			TileConfiguration configuration = t.Configuration;
			// Basic-material tiles use boxes precomputed on the configuration instead of fetching
			// them for the tile variant.
			if(configuration.BasicMaterialCollision) {
				collisionBoxes = configuration.BasicMaterialCollisionBoxes;
				boundingBox = configuration.BasicMaterialBoundingBox;
				drawablesTileOffset = configuration.DrawablesTileOffset;
			} else configuration.FetchCollisionBoxes(t.Variant(), out collisionBoxes, out drawablesTileOffset, out boundingBox);

			// Tile coordinates are moved into space relative to the entity position plus the
			// placement offset, so the shape's Center can be compared directly.
			double tileOriginY = p.Y + drawablesTileOffset.Y - position.Y + tileOffset.Y;
			double testLowY = tileOriginY + boundingBox.Min.Y;
			double testHighY = tileOriginY + boundingBox.Max.Y;

			// AbsClampMinus gives the distance from the shape centre to the box's Y span. A
			// distance greater than the half-height means there is no vertical overlap.
			if(AbsClampMinus(collisionShape.Center.Y, testLowY, testHighY) > collisionShape.Radius.Y) return false;

			double tileOriginX = p.X + drawablesTileOffset.X - position.X + tileOffset.X;
			double tileOriginZ = p.Z + drawablesTileOffset.Z - position.Z + tileOffset.Z;
			double testLowX = tileOriginX + boundingBox.Min.X;
			double testLowZ = tileOriginZ + boundingBox.Min.Z;
			double testHighX = tileOriginX + boundingBox.Max.X;
			double testHighZ = tileOriginZ + boundingBox.Max.Z;

			double boundToCenterX = Clamp(collisionShape.Center.X, testLowX, testHighX) - collisionShape.Center.X;
			double boundToCenterZ = Clamp(collisionShape.Center.Z, testLowZ, testHighZ) - collisionShape.Center.Z;
			// Compares the squared XZ distance from the centre to the rectangle against Radius.X
			// squared. Because the test is written as a negated <=, a NaN distance also counts as
			// no hit.
			if(!(boundToCenterX * boundToCenterX + boundToCenterZ * boundToCenterZ <= collisionShape.Radius.X * collisionShape.Radius.X)) return false;

			double powRad = collisionShape.Radius.X * collisionShape.Radius.X;

			foreach(CollisionBoxF box in collisionBoxes) {
				testLowY = tileOriginY + box.Min.Y;
				testHighY = tileOriginY + box.Max.Y;
				if(AbsClampMinus(collisionShape.Center.Y, testLowY, testHighY) > collisionShape.Radius.Y) {
					continue;
				}

				testLowX = tileOriginX + box.Min.X;
				testHighX = tileOriginX + box.Max.X;
				testLowZ = tileOriginZ + box.Min.Z;
				testHighZ = tileOriginZ + box.Max.Z;

				boundToCenterX = Clamp(collisionShape.Center.X, testLowX, testHighX) - collisionShape.Center.X;
				boundToCenterZ = Clamp(collisionShape.Center.Z, testLowZ, testHighZ) - collisionShape.Center.Z;
				if((boundToCenterX * boundToCenterX + boundToCenterZ * boundToCenterZ) > powRad) {
					continue;
				}

				return true;
			}

			return false;
		}

		/// <summary>
		/// Box against tile: separate per-axis interval tests, first on the bounding box and then
		/// on each collision box, with both treated as axis aligned.
		/// </summary>
		private bool CheckCollideCheckBox(Vector3I p, Tile t, Vector3D position, Shape collisionShape, Vector3F tileOffset) {
			Vector3F drawablesTileOffset;
			CollisionBoxF[] collisionBoxes;
			CollisionBoxF boundingBox;
			t.Configuration.FetchCollisionBoxes(t.Variant(), out collisionBoxes, out drawablesTileOffset, out boundingBox);

			double tileOriginX = p.X + drawablesTileOffset.X - position.X + tileOffset.X;
			double tileOriginY = p.Y + drawablesTileOffset.Y - position.Y + tileOffset.Y;
			double tileOriginZ = p.Z + drawablesTileOffset.Z - position.Z + tileOffset.Z;

			double testLowX = tileOriginX + boundingBox.Min.X;
			double testLowY = tileOriginY + boundingBox.Min.Y;
			double testLowZ = tileOriginZ + boundingBox.Min.Z;
			double testHighX = tileOriginX + boundingBox.Max.X;
			double testHighY = tileOriginY + boundingBox.Max.Y;
			double testHighZ = tileOriginZ + boundingBox.Max.Z;

			if(AbsClampMinus(collisionShape.Center.X, testLowX, testHighX) > collisionShape.Radius.X) return false;
			if(AbsClampMinus(collisionShape.Center.Y, testLowY, testHighY) > collisionShape.Radius.Y) return false;
			if(AbsClampMinus(collisionShape.Center.Z, testLowZ, testHighZ) > collisionShape.Radius.Z) return false;

			// Any single overlapping collision box counts as a hit. Within each box, X and Z are
			// checked before Y.
			foreach(CollisionBoxF box in collisionBoxes) {
				testLowX = tileOriginX + box.Min.X;
				testHighX = tileOriginX + box.Max.X;

				if(AbsClampMinus(collisionShape.Center.X, testLowX, testHighX) > collisionShape.Radius.X) {
					continue;
				}

				testLowZ = tileOriginZ + box.Min.Z;
				testHighZ = tileOriginZ + box.Max.Z;

				if(AbsClampMinus(collisionShape.Center.Z, testLowZ, testHighZ) > collisionShape.Radius.Z) {
					continue;
				}

				testLowY = tileOriginY + box.Min.Y;
				testHighY = tileOriginY + box.Max.Y;

				if(AbsClampMinus(collisionShape.Center.Y, testLowY, testHighY) > collisionShape.Radius.Y) {
					continue;
				}

				return true;
			}
			return false;
		}

		/// <summary>
		/// Sphere against tile, using Radius.X as the radius. The closest point of each box to the
		/// centre is compared against that radius.
		/// </summary>
		private bool CheckCollideCheckSphere(Vector3I p, Tile t, Vector3D position, Shape collisionShape, Vector3F tileOffset) {
			Vector3F drawablesTileOffset;
			CollisionBoxF[] collisionBoxes;
			CollisionBoxF boundingBox;

			t.Configuration.FetchCollisionBoxes(t.Variant(), out collisionBoxes, out drawablesTileOffset, out boundingBox);

			double powRad = collisionShape.Radius.X * collisionShape.Radius.X;

			double tileOriginX = p.X + drawablesTileOffset.X - position.X + tileOffset.X;
			double tileOriginY = p.Y + drawablesTileOffset.Y - position.Y + tileOffset.Y;
			double tileOriginZ = p.Z + drawablesTileOffset.Z - position.Z + tileOffset.Z;

			double testLowX = tileOriginX + boundingBox.Min.X;
			double testLowY = tileOriginY + boundingBox.Min.Y;
			double testLowZ = tileOriginZ + boundingBox.Min.Z;
			double testHighX = tileOriginX + boundingBox.Max.X;
			double testHighY = tileOriginY + boundingBox.Max.Y;
			double testHighZ = tileOriginZ + boundingBox.Max.Z;

			double centerDiffX = Clamp(collisionShape.Center.X, testLowX, testHighX) - collisionShape.Center.X;
			double centerDiffY = Clamp(collisionShape.Center.Y, testLowY, testHighY) - collisionShape.Center.Y;
			double centerDiffZ = Clamp(collisionShape.Center.Z, testLowZ, testHighZ) - collisionShape.Center.Z;

			// Early exit on the tile's bounding box before the individual collision boxes are
			// checked.
			if(!(centerDiffX * centerDiffX + centerDiffY * centerDiffY + centerDiffZ * centerDiffZ <= powRad)) return false;
			
			foreach(CollisionBoxF box in collisionBoxes) {
				testLowX = tileOriginX + box.Min.X;
				testLowY = tileOriginY + box.Min.Y;
				testLowZ = tileOriginZ + box.Min.Z;
				testHighX = tileOriginX + box.Max.X;
				testHighY = tileOriginY + box.Max.Y;
				testHighZ = tileOriginZ + box.Max.Z;

				centerDiffX = Clamp(collisionShape.Center.X, testLowX, testHighX) - collisionShape.Center.X;
				centerDiffY = Clamp(collisionShape.Center.Y, testLowY, testHighY) - collisionShape.Center.Y;
				centerDiffZ = Clamp(collisionShape.Center.Z, testLowZ, testHighZ) - collisionShape.Center.Z;

				if(centerDiffX * centerDiffX + centerDiffY * centerDiffY + centerDiffZ * centerDiffZ <= powRad) return true;
			}
			return false;
		}

		/// <summary>
		/// Tests whether the shape at position overlaps a colliding tile inside the buffered
		/// region. The hint tile is tried first, then every cell that the padded bounds touch. A
		/// hit becomes the new hint. If a neighbour needed for an offset cannot be read, limbo is
		/// set and true is returned, so the caller treats the spot as blocked.
		/// </summary>
		private bool CollideCheck(Vector3I regionPosition, Vector3I regionSize, Vector3D position, Shape collisionShape, ChunkFetchKind kind, EntityId entityId,
			ref Vector3I collisionCheckPositionHint, ref bool limbo) {
			if(collisionShape.Kind == ShapeKind.None) throw new Exception();
			// A hint outside the region is dropped. The hint tile is read through ReadTile and
			// TileOffset, not from the buffer.
			if(collisionCheckPositionHint.AnyFactorSmallerThan(regionPosition) || collisionCheckPositionHint.AnyFactorGreaterEqualThan(regionPosition + regionSize))
				collisionCheckPositionHint = Vector3I.Zero;

			Tile hintTile;
			if(!collisionCheckPositionHint.IsZero() && ReadTile(collisionCheckPositionHint, TileAccessFlags.None, kind, entityId, out hintTile)) {
				Vector3F hintOffset = Vector3F.Zero;
				// Only tiles whose placement depends on neighbours need an offset. If that offset
				// cannot be computed, the hint is skipped and the full scan decides.
				bool needsOffset = hintTile.Configuration.AttachToBelow || hintTile.Configuration.AttachToAbove || hintTile.Configuration.AttachToSide || hintTile.Configuration.WallPushOut;
				if(!needsOffset || TileOffset(hintTile, collisionCheckPositionHint, TileAccessFlags.None, kind, entityId, out hintOffset)) {
					if(CheckCollideCheck(collisionCheckPositionHint, hintTile, position, collisionShape, hintOffset)) return true;
				}
			}

			Vector3D minBoundD = Vector3D.Zero;
			Vector3D maxBoundD = Vector3D.Zero;
			// Bounds of the shape, widened by just under one tile on each side, so cells next to
			// the shape are scanned as well.
			minBoundD.X = position.X + (collisionShape.Center.X - collisionShape.Radius.X) - 0.99;
			minBoundD.Y = position.Y + (collisionShape.Center.Y - collisionShape.Radius.Y) - 0.99;
			minBoundD.Z = position.Z + (collisionShape.Center.Z - collisionShape.Radius.Z) - 0.99;
			maxBoundD.X = position.X + (collisionShape.Center.X + collisionShape.Radius.X) + 0.99;
			maxBoundD.Y = position.Y + (collisionShape.Center.Y + collisionShape.Radius.Y) + 0.99;
			maxBoundD.Z = position.Z + (collisionShape.Center.Z + collisionShape.Radius.Z) + 0.99;

			Vector3I minBound = Vector3I.Zero;
			Vector3I maxBound = Vector3I.Zero;
			// Adding 1e9 before the int cast makes truncation act as floor for negative
			// coordinates too, and subtracting it on the max side makes truncation act as ceiling.
			// For example, 2.3 gives min 2 and max 3, and -2.3 gives min -3 and max -2. The
			// results are then made relative to regionPosition.
			minBound.X = (int)(minBoundD.X + 1e9) - 1000000000 - regionPosition.X;
			minBound.Y = (int)(minBoundD.Y + 1e9) - 1000000000 - regionPosition.Y;
			minBound.Z = (int)(minBoundD.Z + 1e9) - 1000000000 - regionPosition.Z;
			maxBound.X = (int)(maxBoundD.X - 1e9) + 1000000000 - regionPosition.X;
			maxBound.Y = (int)(maxBoundD.Y - 1e9) + 1000000000 - regionPosition.Y;
			maxBound.Z = (int)(maxBoundD.Z - 1e9) + 1000000000 - regionPosition.Z;

			Vector3I tilePosition = Vector3I.Zero;
			// The buffer index is x + z*sizeX + y*sizeX*sizeZ, matching the layout that
			// ReadTileIds filled.
			int layerSize = regionSize.X * regionSize.Z;

			for(int y = minBound.Y; y < maxBound.Y; y++) {
				for(int z = minBound.Z; z < maxBound.Z; z++) {
					for(int x = minBound.X; x < maxBound.X; x++) {
						int index = x + z * regionSize.X + y * layerSize;
						ChunkTile chunkTile = new ChunkTile(_collisionTilesCache[index]);
						Tile tile = new Tile(chunkTile, GameContext.TileMapping[(int)chunkTile.TileId].V);

						// Open tiles, and tiles that neither collide nor act as compound fillers,
						// cannot block.
						if(tile.Configuration.Open || !tile.Configuration.CompoundFiller && !tile.Configuration.Collision) continue;

						tilePosition.X = regionPosition.X + x;
						tilePosition.Y = regionPosition.Y + y;
						tilePosition.Z = regionPosition.Z + z;

						bool relocated = false;
						// Filler cells are resolved to the compound's core tile, whose
						// configuration and position are used from then on. If the core cannot be
						// read, the cell is skipped.
						if(tile.Configuration.CompoundFiller) {
							Vector3I coreLocation;
							if(!FindReadCompoundTileCore(tilePosition, TileAccessFlags.None, kind, entityId, out coreLocation, out tile)) continue;
							if(!tile.Configuration.Collision) continue;
							if(coreLocation != tilePosition) {
								relocated = true;
								tilePosition = coreLocation;
							}
						}

						Vector3F offset = Vector3F.Zero;
						// Attached-below tiles sit on the top offset of the tile underneath. The
						// buffer holds that tile at index - layerSize, except on the region's
						// bottom layer or when the tile was moved to a core elsewhere; in those
						// cases it is read from the world.
						if(tile.Configuration.AttachToBelow) {
							if(relocated || y == 0) {
								Tile below;
								if(ReadTile(new Vector3I(tilePosition.X, tilePosition.Y - 1, tilePosition.Z), TileAccessFlags.None, kind, entityId, out below)) {
									offset = new Vector3F(0f, below.Configuration.TopOffset, 0f);
								} else {
									limbo = true;
									return true;
								}
							} else {
								// The low 16 bits of the raw buffer value index the tile mapping.
								TileConfiguration belowConfiguration = GameContext.TileMapping[(int)_collisionTilesCache[index - layerSize] & 0xFFFF].V;
								offset = new Vector3F(0f, belowConfiguration.TopOffset, 0f);
							}
						}

						// Attached-above replaces the offset with the bottom offset of the tile
						// above.
						if(tile.Configuration.AttachToAbove) {
							Tile above;
							if(ReadTile(new Vector3I(tilePosition.X, tilePosition.Y + 1, tilePosition.Z), TileAccessFlags.None, kind, entityId, out above)) {
								offset = new Vector3F(0f, above.Configuration.BottomOffset, 0f);
							} else {
								limbo = true;
								return true;
							}
						}

						// Side-attached tiles take an offset from the tile behind them, which is
						// found by rotating (0,0,-1) with the tile's orientation.
						if(tile.Configuration.AttachToSide) {
							Vector3I sideLocation = tile.Configuration.RotatePosition(tile, new Vector3I(0, 0, -1)) + tilePosition;
							Tile side;
							if(!ReadTile(sideLocation, TileAccessFlags.None, kind, entityId, out side)) {
								limbo = true;
								return true;
							}
							offset += side.Configuration.SideOffset(tile);
						}

						// Wall push-out sums the side offsets of the four horizontal neighbours.
						// For compound pieces, these neighbours lie one cell past the compound's
						// relative bounds.
						if(tile.Configuration.WallPushOut) {
							Vector3I leftLocation;
							Vector3I rightLocation;
							Vector3I frontLocation;
							Vector3I backLocation;
							if(tile.Configuration.CompoundComponent) {
								Vector3I boundsMin;
								Vector3I boundsMax;
								tile.Configuration.CompoundRelativeBounds(tile, out boundsMin, out boundsMax);
								leftLocation = new Vector3I(boundsMin.X - 1, 0, 0) + tilePosition;
								frontLocation = new Vector3I(0, 0, boundsMin.Z - 1) + tilePosition;
								rightLocation = new Vector3I(boundsMax.X + 1, 0, 0) + tilePosition;
								backLocation = new Vector3I(0, 0, boundsMax.Z + 1) + tilePosition;
							} else {
								leftLocation = new Vector3I(-1, 0, 0) + tilePosition;
								frontLocation = new Vector3I(0, 0, -1) + tilePosition;
								rightLocation = new Vector3I(1, 0, 0) + tilePosition;
								backLocation = new Vector3I(0, 0, 1) + tilePosition;
							}
							Tile left;
							Tile right;
							Tile front;
							Tile back;
							if(!ReadTile(leftLocation, TileAccessFlags.None, kind, entityId, out left)
							   || !ReadTile(rightLocation, TileAccessFlags.None, kind, entityId, out right)
							   || !ReadTile(frontLocation, TileAccessFlags.None, kind, entityId, out front)
							   || !ReadTile(backLocation, TileAccessFlags.None, kind, entityId, out back)) {
								limbo = true;
								return true;
							}
							offset += left.Configuration.SideOffset(Axis.NegativeX);
							offset += right.Configuration.SideOffset(Axis.PositiveX);
							offset += front.Configuration.SideOffset(Axis.NegativeZ);
							offset += back.Configuration.SideOffset(Axis.PositiveZ);
						}

						// The offset built here includes one level of neighbours; the tile below's
						// own offset is not added.
						if(CheckCollideCheck(tilePosition, tile, position, collisionShape, offset)) {
							collisionCheckPositionHint = tilePosition;
							return true;
						}
					}
				}
			}

			// A scan with no hit clears the hint.
			collisionCheckPositionHint = Vector3I.Zero;
			return false;
		}

		/// <summary>
		/// Picks the colliding tile that best supports the shape, and returns false when none is
		/// found. It scans and applies offsets like CollideCheck, but a tile whose neighbour cannot
		/// be read is skipped, and every hit is scored instead of returning at the first one.
		/// </summary>
		private bool StandingPosition(Vector3I regionPosition, Vector3I regionSize, Vector3D position, Shape collisionShape, ChunkFetchKind kind, EntityId entityId,
			out Vector3I standingPosition) {
			if(collisionShape.Kind == ShapeKind.None) throw new Exception();
			// Extending the shape 0.3125 downward lets it reach tiles slightly below its feet.
			collisionShape = collisionShape.GrowRadiusDownwards(0.3125);
			double bestScore = double.MaxValue;
			standingPosition = Vector3I.Zero;

			Vector3D minBoundD = Vector3D.Zero;
			Vector3D maxBoundD = Vector3D.Zero;
			minBoundD.X = position.X + (collisionShape.Center.X - collisionShape.Radius.X) - 0.99;
			minBoundD.Y = position.Y + (collisionShape.Center.Y - collisionShape.Radius.Y) - 0.99;
			minBoundD.Z = position.Z + (collisionShape.Center.Z - collisionShape.Radius.Z) - 0.99;
			maxBoundD.X = position.X + (collisionShape.Center.X + collisionShape.Radius.X) + 0.99;
			maxBoundD.Y = position.Y + (collisionShape.Center.Y + collisionShape.Radius.Y) + 0.99;
			maxBoundD.Z = position.Z + (collisionShape.Center.Z + collisionShape.Radius.Z) + 0.99;

			Vector3I minBound = Vector3I.Zero;
			Vector3I maxBound = Vector3I.Zero;
			minBound.X = (int)(minBoundD.X + 1e9) - 1000000000 - regionPosition.X;
			minBound.Y = (int)(minBoundD.Y + 1e9) - 1000000000 - regionPosition.Y;
			minBound.Z = (int)(minBoundD.Z + 1e9) - 1000000000 - regionPosition.Z;
			maxBound.X = (int)(maxBoundD.X - 1e9) + 1000000000 - regionPosition.X;
			maxBound.Y = (int)(maxBoundD.Y - 1e9) + 1000000000 - regionPosition.Y;
			maxBound.Z = (int)(maxBoundD.Z - 1e9) + 1000000000 - regionPosition.Z;

			Vector3I tilePosition = Vector3I.Zero;
			int layerSize = regionSize.X * regionSize.Z;
			bool found = false;

			// If the scan corners fall outside the buffer, the details are logged and no standing
			// tile is reported, instead of reading out of range.
			int lowestIndex = minBound.X + minBound.Z * regionSize.X + minBound.Y * layerSize;
			int highestIndex = maxBound.X - 1 + (maxBound.Z - 1) * regionSize.X + (maxBound.Y - 1) * layerSize;
			if(lowestIndex < 0 || lowestIndex >= _collisionTilesCache.Length || highestIndex < 0 || highestIndex >= _collisionTilesCache.Length) {
				Logger.LogException(new Exception("_collisionTilesCache request out of bounds. lowestI:" + lowestIndex + " highestI:" + highestIndex
					+ " minBoundD:" + minBoundD + " maxBoundD:" + maxBoundD + " position:" + position
					+ " regionPosition:" + regionPosition + " regionSize:" + regionSize));
				return false;
			}

			for(int y = minBound.Y; y < maxBound.Y; y++) {
				for(int z = minBound.Z; z < maxBound.Z; z++) {
					for(int x = minBound.X; x < maxBound.X; x++) {
						int index = x + z * regionSize.X + y * layerSize;
						ChunkTile chunkTile = new ChunkTile(_collisionTilesCache[index]);
						Tile tile = new Tile(chunkTile, GameContext.TileMapping[(int)chunkTile.TileId].V);

						if(tile.Configuration.Open || !tile.Configuration.CompoundFiller && !tile.Configuration.Collision) continue;

						tilePosition.X = regionPosition.X + x;
						tilePosition.Y = regionPosition.Y + y;
						tilePosition.Z = regionPosition.Z + z;

						bool relocated = false;
						if(tile.Configuration.CompoundFiller) {
							Vector3I coreLocation;
							if(!FindReadCompoundTileCore(tilePosition, TileAccessFlags.None, kind, entityId, out coreLocation, out tile)) continue;
							if(!tile.Configuration.Collision) continue;
							if(coreLocation != tilePosition) {
								relocated = true;
								tilePosition = coreLocation;
							}
						}

						Vector3F offset = Vector3F.Zero;
						if(tile.Configuration.AttachToBelow) {
							if(relocated || y == 0) {
								Tile below;
								if(!ReadTile(new Vector3I(tilePosition.X, tilePosition.Y - 1, tilePosition.Z), TileAccessFlags.None, kind, entityId, out below)) continue;
								offset = new Vector3F(0f, below.Configuration.TopOffset, 0f);
							} else {
								TileConfiguration belowConfiguration = GameContext.TileMapping[(int)_collisionTilesCache[index - layerSize] & 0xFFFF].V;
								offset = new Vector3F(0f, belowConfiguration.TopOffset, 0f);
							}
						}

						if(tile.Configuration.AttachToAbove) {
							Tile above;
							if(!ReadTile(new Vector3I(tilePosition.X, tilePosition.Y + 1, tilePosition.Z), TileAccessFlags.None, kind, entityId, out above)) continue;
							offset = new Vector3F(0f, above.Configuration.BottomOffset, 0f);
						}

						if(tile.Configuration.AttachToSide) {
							Vector3I sideLocation = tile.Configuration.RotatePosition(tile, new Vector3I(0, 0, -1)) + tilePosition;
							Tile side;
							if(!ReadTile(sideLocation, TileAccessFlags.None, kind, entityId, out side)) continue;
							offset += side.Configuration.SideOffset(tile);
						}

						if(tile.Configuration.WallPushOut) {
							Vector3I leftLocation;
							Vector3I rightLocation;
							Vector3I frontLocation;
							Vector3I backLocation;
							if(tile.Configuration.CompoundComponent) {
								Vector3I boundsMin;
								Vector3I boundsMax;
								tile.Configuration.CompoundRelativeBounds(tile, out boundsMin, out boundsMax);
								leftLocation = new Vector3I(boundsMin.X - 1, 0, 0) + tilePosition;
								frontLocation = new Vector3I(0, 0, boundsMin.Z - 1) + tilePosition;
								rightLocation = new Vector3I(boundsMax.X + 1, 0, 0) + tilePosition;
								backLocation = new Vector3I(0, 0, boundsMax.Z + 1) + tilePosition;
							} else {
								leftLocation = new Vector3I(-1, 0, 0) + tilePosition;
								frontLocation = new Vector3I(0, 0, -1) + tilePosition;
								rightLocation = new Vector3I(1, 0, 0) + tilePosition;
								backLocation = new Vector3I(0, 0, 1) + tilePosition;
							}
							Tile left;
							Tile right;
							Tile front;
							Tile back;
							if(!ReadTile(leftLocation, TileAccessFlags.None, kind, entityId, out left)
							   || !ReadTile(rightLocation, TileAccessFlags.None, kind, entityId, out right)
							   || !ReadTile(frontLocation, TileAccessFlags.None, kind, entityId, out front)
							   || !ReadTile(backLocation, TileAccessFlags.None, kind, entityId, out back)) continue;
							offset += left.Configuration.SideOffset(Axis.NegativeX);
							offset += right.Configuration.SideOffset(Axis.PositiveX);
							offset += front.Configuration.SideOffset(Axis.NegativeZ);
							offset += back.Configuration.SideOffset(Axis.PositiveZ);
						}

						if(CheckCollideCheck(tilePosition, tile, position, collisionShape, offset)) {
							// The score uses the vertical gap to the tile's nearest bounding-box
							// point and the horizontal gap to the centre of the tile's column,
							// with the vertical gap weighted 100 times. A tile 0.1 below and 0.5
							// aside scores 1 + 0.25 = 1.25, which beats a tile directly under at
							// 0.2 below, which scores 4.
							Vector3D nearest = tile.Configuration.NearestPointToBoundingBox(tilePosition, tile.Variant(), position);
							nearest.X = tilePosition.X + 0.5;
							nearest.Z = tilePosition.Z + 0.5;
							nearest -= position;
							double score = nearest.Y * nearest.Y * 100.0 + nearest.X * nearest.X + nearest.Z * nearest.Z;
							if(score < bestScore) {
								bestScore = score;
								standingPosition = tilePosition;
								found = true;
							}
						}
					}
				}
			}

			return found;
		}

		/// <summary>
		/// Limits v to the range [a, b].
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
		[System.Runtime.TargetedPatchingOptOut("Performance")]
		private static double Clamp(double v, double a, double b) {
			return v < a ? a : v > b ? b : v;
		}
		/// <summary>
		/// Distance from v to the interval [a, b], zero inside it. For example, v = 5 with the
		/// interval [1, 3] gives |3 - 5| = 2.
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
		[System.Runtime.TargetedPatchingOptOut("Performance")]
		private static double AbsClampMinus(double v, double a, double b) {
			double result = (v < a ? a : v > b ? b : v) - v;
			if(result >= 0.0) return result; 
			return -result;
		}

		/// <summary>
		/// The same overlap rules as the CheckCollideCheck methods, applied to a single
		/// axis-aligned box given directly in entity-relative coordinates.
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
		[System.Runtime.TargetedPatchingOptOut("Performance")]
		private static bool BoundingBoxTileCollision(Shape other, Vector3D boxMin, Vector3D boxMax){
			if(other.Kind == ShapeKind.Cylinder){
				if(AbsClampMinus(other.Center.Y, boxMin.Y, boxMax.Y) > other.Radius.Y) return false;
				var v1 = new Vector2D(Clamp(other.Center.X, boxMin.X, boxMax.X) - other.Center.X,
					Clamp(other.Center.Z, boxMin.Z, boxMax.Z) - other.Center.Z);
				return v1.LengthSquared() <= other.Radius.X * other.Radius.X;
			}
	
			if(other.Kind == ShapeKind.Box){
				if(AbsClampMinus(other.Center.X, boxMin.X, boxMax.X) > other.Radius.X) return false;
				if(AbsClampMinus(other.Center.Y, boxMin.Y, boxMax.Y) > other.Radius.Y) return false;
				if(AbsClampMinus(other.Center.Z, boxMin.Z, boxMax.Z) > other.Radius.Z) return false;
				return true;
			}
	
			if(other.Kind == ShapeKind.Sphere){
				double origCenter1 = Clamp(other.Center.X, boxMin.X, boxMax.X) - other.Center.X;
				double origCenter2 = Clamp(other.Center.Y, boxMin.Y, boxMax.Y) - other.Center.Y;
				double origCenter3 = Clamp(other.Center.Z, boxMin.Z, boxMax.Z) - other.Center.Z;
				return origCenter1 * origCenter1 + origCenter2 * origCenter2 + origCenter3 * origCenter3
					<= other.Radius.X * other.Radius.X;
			}
			throw new Exception();
		}

		/// <summary>
		/// Adjusts the velocity against every overlapping collision box in the region, each applied
		/// in turn to the running velocity. For each box, the shape's collision normal is taken. If
		/// the velocity points into the box, the inward part is cancelled and, with tile
		/// bouncyness, reflected.
		/// </summary>
		private void CollideDeflection(Vector3I regionPosition, Vector3I regionSize, Vector3D position, Shape collisionShape,
			bool bounceSuppression, ChunkFetchKind kind, EntityId entityId, ref Vector3D adjustedVelocity) {
			if(collisionShape.Kind == ShapeKind.None) throw new Exception("collisionsShape empty");

			Vector3D localBoundMin = Vector3D.Zero;
			Vector3D localBoundMax = Vector3D.Zero;
			Vector3D copy = Vector3D.Zero;
			Vector3I areaTL = Vector3I.Zero;

			// Unlike CollideCheck, this scans the whole buffered region, not just the cells around
			// the shape.
			for(int y = 0; y < regionSize.Y; y++) {
				for(int z = 0; z < regionSize.Z; z++) {
					for(int x = 0; x < regionSize.X; ++x) {
						int index = x + z * regionSize.X + y * regionSize.X * regionSize.Z;

						ChunkTile chunkTile = new ChunkTile(_collisionTilesCache[index]);

						Tile t = new Tile(chunkTile, GameContext.TileMapping[(int)chunkTile.TileId].V);

						if(t.Configuration.Open) {
							continue;
						}

						areaTL.X = regionPosition.X + x;
						areaTL.Y = regionPosition.Y + y;
						areaTL.Z = regionPosition.Z + z;

						Vector3F drawablesTileOffset;
						CollisionBoxF[] subtiles;
						CollisionBoxF boundingBox;

						// Fillers resolve to their core. A core that is still a filler is skipped
						// by the check that follows.
						if(t.Configuration.CompoundFiller) {
							Vector3I realTileLocation;
							if(!FindReadCompoundTileCore(areaTL, TileAccessFlags.None, kind, entityId, out realTileLocation, out t)) continue;
							areaTL = realTileLocation;
						}

						if(!t.Configuration.Collision || t.Configuration.CompoundFiller) continue;

						t.Configuration.FetchCollisionBoxes(t.Variant(), out subtiles, out drawablesTileOffset, out boundingBox);

						copy.X = areaTL.X + drawablesTileOffset.X - position.X;
						copy.Y = areaTL.Y + drawablesTileOffset.Y - position.Y;
						copy.Z = areaTL.Z + drawablesTileOffset.Z - position.Z;

						// Offsets come from TileOffset, which follows attached-below chains
						// further down than CollideCheck does. A tile whose offset cannot be read
						// is skipped.
						if(t.Configuration.AttachToBelow || t.Configuration.AttachToAbove || t.Configuration.AttachToSide || t.Configuration.WallPushOut) {
							Vector3F offset;
							if(!TileOffset(t, areaTL, TileAccessFlags.None, kind, entityId, out offset)) {
								continue;
							}
							copy += offset.ToVector3D();
						}

						localBoundMin.X = copy.X + boundingBox.Min.X;
						localBoundMin.Y = copy.Y + boundingBox.Min.Y;
						localBoundMin.Z = copy.Z + boundingBox.Min.Z;
						localBoundMax.X = copy.X + boundingBox.Max.X;
						localBoundMax.Y = copy.Y + boundingBox.Max.Y;
						localBoundMax.Z = copy.Z + boundingBox.Max.Z;

						if(!BoundingBoxTileCollision(collisionShape, localBoundMin, localBoundMax)) continue;

						foreach(CollisionBoxF box in subtiles) {
							localBoundMin.X = copy.X + box.Min.X;
							localBoundMin.Y = copy.Y + box.Min.Y;
							localBoundMin.Z = copy.Z + box.Min.Z;
							localBoundMax.X = copy.X + box.Max.X;
							localBoundMax.Y = copy.Y + box.Max.Y;
							localBoundMax.Z = copy.Z + box.Max.Z;

							if(!BoundingBoxTileCollision(collisionShape, localBoundMin, localBoundMax)) continue;

							// A zero normal from Shape.CollisionNormal gives no usable direction,
							// so that box is ignored.
							Vector3D normal = collisionShape.CollisionNormal(Shape.MakeBox(localBoundMin.X, localBoundMax.X, localBoundMin.Y, localBoundMax.Y,
								localBoundMin.Z, localBoundMax.Z));

							if(normal == Vector3D.Zero) {
								continue;
							}

							// Speed into the surface, scaled by 1 + bouncyness. With velocity
							// (0,-1,0) and normal (0,1,0), bouncyness 0 gives 1 and the velocity
							// becomes zero; bouncyness 1 gives 2 and the velocity becomes (0,1,0).
							double doti = -Vector3D.Dot(normal, adjustedVelocity);

							doti *= t.Configuration.Bouncyness + 1.0f;

							// Velocity leaving the surface is left unchanged, and a NaN value also
							// fails this test.
							if(!(doti >= 0.0)) continue;

							// With suppression, the normal can only push down or sideways.
							if(bounceSuppression) normal.Y = Math.Min(0.0, normal.Y);

							// When the velocity runs along the surface and has no horizontal part,
							// it is pushed out along the normal by its own speed. For example,
							// (0,-1,0) beside a wall with normal (1,0,0) becomes (1,-1,0).
							if(doti == 0.0f && adjustedVelocity.XZ().LengthSquared() == 0.0f) adjustedVelocity = adjustedVelocity + normal * adjustedVelocity.Length();
							else adjustedVelocity = adjustedVelocity + normal * doti;

						}
					}
				}
			}
		}

		/// <summary>
		/// Cache key for terrain rays: the ray, its length, the world revision tag and the dock
		/// revision must all match.
		/// </summary>
		public struct RayQuery : IEquatable<RayQuery> {
			private readonly RayD _ray;
			private readonly double _rayLimit;
			private readonly long _worldRevision;
			private readonly long _dockRevision;

			public RayQuery(RayD ray, double rayLimit, long worldRevision, long dockRevision) {
				_ray = ray;
				_rayLimit = rayLimit;
				_worldRevision = worldRevision;
				_dockRevision = dockRevision;
			}

			bool IEquatable<RayQuery>.Equals(RayQuery other) {
				return Equals(other);
			}

			public bool Equals(RayQuery other) {
				return _ray.Equals(other._ray) && _rayLimit.Equals(other._rayLimit) && _worldRevision == other._worldRevision && _dockRevision == other._dockRevision;
			}

			public override int GetHashCode() {
				// Multiplying by 397 spreads the ray hash before it is XORed with the other
				// fields.
				return (_ray.GetHashCode() * 397) ^ _rayLimit.GetHashCode() ^ _worldRevision.GetHashCode() ^ _dockRevision.GetHashCode();
			}

			public override bool Equals(object obj) {
				return Equals((RayQuery)obj);
			}
		}

		/// <summary>
		/// Result of a terrain ray. Collision is the hit tile or compound piece, Adjacent is the
		/// neighbouring cell on the face that was entered, and SiteHit is the dock site when a dock
		/// entry won.
		/// </summary>
		public struct TerrainRayResult {
			public Vector3I Adjacent;
			public Vector3I Collision;
			public Vector3D HitPoint;
			public readonly DockSiteId SiteHit;
			public readonly bool Result;

			public TerrainRayResult(bool result, Vector3I collision, Vector3I adjacent, Vector3D hitPoint, DockSiteId siteHit) {
				Result = result;
				Collision = collision;
				Adjacent = adjacent;
				HitPoint = hitPoint;
				SiteHit = siteHit;
			}
		}

		/// <summary>
		/// Refreshes cacheResult only when needed. A matching query is still recomputed when the
		/// cached hit is a dock site whose entity no longer resolves through TryGetEntity.
		/// </summary>
		public void TerrainRayIntersect(RayD ray, long tag, long dockRevision, double rayLimit, Lyst<Vector3I> pathCache, Lyst<Tile> tilesCache, Lyst<Vector3I> thickPathCache, ChunkFetchKind kind, EntityId entityId, ref RayQuery cacheQuery, ref TerrainRayResult cacheResult) {
			RayQuery query = new RayQuery(ray, rayLimit, tag, dockRevision);
			bool cacheUnusable = !query.Equals(cacheQuery);

			if(!cacheUnusable) {
				if(!cacheResult.SiteHit.IsNull()) {
					Entity entity;
					cacheUnusable = !TryGetEntity(cacheResult.SiteHit.EntityId, out entity);
				}
			}

			if(cacheUnusable) {
				Vector3I collision;
				Vector3I adjacent;
				Vector3D hitPoint;
				DockSiteId dockSiteId;
				bool result = InnerTerrainRayIntersect(ray, rayLimit, pathCache, tilesCache, thickPathCache, kind, entityId,
					out collision, out adjacent, out hitPoint, out dockSiteId);
				cacheQuery = query;
				cacheResult = new TerrainRayResult(result, collision, adjacent, hitPoint, dockSiteId);
			}
		}

		/// <summary>
		/// Walks the ray's cell line, widens it to a 3x3x3 tube, reads those tiles, and tests each
		/// non-open tile's boxes and dock sites in tile-local space. The winning hit minimises the
		/// distance from the ray start to the hit plus the distance from the hit to the path cell's
		/// centre. Returns false on a read failure or when nothing is hit, leaving the outputs
		/// zeroed.
		/// </summary>
		private bool InnerTerrainRayIntersect(RayD ray, double rayLimit, Lyst<Vector3I> pathCache, Lyst<Tile> tilesCache, Lyst<Vector3I> thickPathCache, ChunkFetchKind kind, EntityId entityId, out Vector3I collision, out Vector3I adjacent, out Vector3D hitPoint, out DockSiteId dockSiteCollision) {
			collision = Vector3I.Zero;
			adjacent = Vector3I.Zero;
			hitPoint = Vector3D.Zero;
			dockSiteCollision = DockSiteId.Null;

			Vector3D startPoint = ray.Position;
			Vector3D endPoint = ray.EndPoint(rayLimit);
			pathCache.ClearDontZero();
			// pathCache receives the cells along the line from the ray start to the end point.
			RayPath.SingleStepLine(startPoint, endPoint, true, pathCache);
			int pathCount = pathCache.Count;
			// 27 cells per neighbourhood times 2 gives 54. Duplicates are searched only among the
			// last 54 entries added, so repeats from further back can be added again.
			int strideSize = (int)Math.Ceiling(Math.Pow(3, 3) * 2.0);
			// allTilesCount starts at 0 after the clear and counts the entries added.
			thickPathCache.ClearDontZero();
			int allTilesCount = thickPathCache.Count;
			Vector3I[] allTileLocations = thickPathCache.Internal;
			for(int i = 0; i < pathCount; i++) {
				Vector3I b = pathCache[i];
				for(int j = -1; j <= 1; ++j) {
					int k1 = b.Y + j;
					for(int k = -1; k <= 1; ++k) {
						int k2 = b.Z + k;
						for(int j2 = -1; j2 <= 1; ++j2) {
							int k3 = b.X + j2;

							bool passesPath = false;
							int searchStart = allTilesCount - strideSize;
							if(searchStart < 0) searchStart = 0;
							for(int l = searchStart; l < allTilesCount; l++) {
								Vector3I n = allTileLocations[l];
								if(n.X == k3 && n.Y == k1 && n.Z == k2) {
									passesPath = true;
									break;
								}
							}

							if(!passesPath) {
								thickPathCache.Add(new Vector3I(k3, k1, k2));
								allTilesCount++;
								// Re-fetched after every Add, so the duplicate search reads the
								// list's current backing array.
								allTileLocations = thickPathCache.Internal;
							}
						}
					}
				}
			}
			using(new TraceScope(TraceKeys.EntityUniverseFacade_InnerTerrainRayIntersect_ReadTiles)) {
				// A failed read clears the tube and returns with the default outputs. On success,
				// tilesCache entries line up with thickPathCache by index.
				if(!ReadTiles(thickPathCache, tilesCache, _chunkScratch, TileAccessFlags.None, kind, entityId)) { thickPathCache.ClearDontZero(); return false; }
			}
			// Sentinel value: if the distance stays at 99999, there was no hit, which is tested at
			// the end.
			double shortestDistance = 99999.0;
			double shortestHandleDistance = 99999.0;
			Tile[] tiles = tilesCache.Internal;
			Vector3I[] tileLocations = thickPathCache.Internal;
			int possibleCount = thickPathCache.Count;
			// Pooled list for the compound piece lookup, released after the loop.
			Lyst<Pair<Vector3I, Tile>> lyst = Allocator.Vector3ITileLystAllocator.Allocate();
			for(int idx = 0; idx < possibleCount; idx++) {
				Tile t = tiles[idx];
				if(t.Configuration.Open) {
					continue;
				}
				Vector3I p = tileLocations[idx];
				Vector3I realLocation = p;
				// A filler tile's core supplies the tile and realLocation, while p remains the
				// path cell.
				if(t.Configuration.CompoundFiller) {
					Vector3I nonCompusLocation;
					if(!FindReadCompoundTileCore(p, TileAccessFlags.None, kind, entityId, out nonCompusLocation, out t)) continue;
					realLocation = nonCompusLocation;
				}
				// Centre of the path cell itself, even when its tile was redirected to a compound
				// core elsewhere.
				Vector3D tileCenterPoint = p.ToTileCenterVector3D();

				CollisionBoxF[] collisionBoxes;
				CollisionBoxF boundingBox;
				Vector3F drawablesTileOffset;

				t.Configuration.FetchCollisionBoxes(t.Variant(), out collisionBoxes, out drawablesTileOffset, out boundingBox);
				// The tile origin includes the draw offset and any placement offset. The ray is
				// moved into that local space so the stored boxes can be used without changes.
				Vector3D tileOrigin = realLocation.ToVector3D() + drawablesTileOffset.ToVector3D();
				Vector3F offset;
				if(TileOffset(realLocation, TileAccessFlags.None, kind, entityId, out offset)) tileOrigin += offset.ToVector3D();
				var localRay = ray;
				localRay.Position -= tileOrigin;
				Vector3D localStartPoint = startPoint - tileOrigin;
				Vector3D localCenterPoint = tileCenterPoint - tileOrigin;
				Shape boundsShape = Shape.MakeBox(boundingBox.Min.X, boundingBox.Max.X, boundingBox.Min.Y, boundingBox.Max.Y, boundingBox.Min.Z, boundingBox.Max.Z);
				Vector3D hitNormal;
				Axis commonSide;
				// Coarse test against the tile's bounding box. The face it enters through,
				// commonSide, later picks the adjacent cell.
				if(boundsShape.BoxRayIntersection(localRay, true, out hitNormal, out commonSide)) {
					bool pushCollision = false;
					bool pushDockCollision = false;

					TileStateEntityLogic tileStateEntity;
					if(TryFetchTileStateEntityLogic(realLocation, TileAccessFlags.None, kind, entityId, out tileStateEntity)) {
						var dockLogic = tileStateEntity as DockTileStateEntityLogic;
						if(dockLogic != null) {
							Vector3D bottomCenter = dockLogic.GetBottomCenter();
							foreach(var dockSite in dockLogic.GetSites()) {
								if(!dockSite.IsSelectable()) continue;

								// A docked item's crude bounding box is tested first, scaled for
								// compact sites and rotated by the dock rotation. On a hit, the
								// item's finer crude collision shape is queued and
								// pushDockCollision is set.
								var item = dockSite.DockedItem.Stack;
								if(!item.IsNull()) {
									// drawing drawn region check
									Shape scaledBounds = item.Item.Configuration.CrudeBoundingBox;
									if(dockSite.Config.Compact) scaledBounds = scaledBounds.Scale(Constants.CompactDrawableScalingFactor);
									var worldPos = dockSite.GetItemDockedWorldPosition(bottomCenter);
									var localSpot = worldPos - tileOrigin;
									scaledBounds = TileProcessLogic.RotateBoundingBox(scaledBounds, (float)dockSite.DockedItem.DockRotation.X);
									scaledBounds = scaledBounds.Translate(localSpot);
									if(scaledBounds.BoxRayIntersection(localRay, true, out hitNormal)) { 
										Shape scaledCrude;
										if(dockSite.Config.Compact) scaledCrude = item.Item.Configuration.CrudeCollisionShape.Scale(Constants.CompactDrawableScalingFactor);
										else scaledCrude = item.Item.Configuration.CrudeCollisionShape;
										scaledCrude = TileProcessLogic.RotateBoundingBox(scaledCrude, (float)dockSite.DockedItem.DockRotation.X);
										scaledCrude = scaledCrude.Translate(localSpot);
	
										_collisionBoxesScratch.Add(new CBSEntry {DockSite = dockSite, Shape = scaledCrude});
										pushDockCollision = true;
									}
								}

								// Each selectable site's own collider cylinder is queued when the
								// ray crosses it.
								Shape collider = dockSite.Collider;
								if(dockSite.Config.Compact) collider = collider.Scale(Constants.CompactDrawableScalingFactor);
								var wp = dockSite.GetWorldPosition();
								Vector3D wp0 = wp - tileOrigin;
								collider = collider.Translate(wp0);

								if(!collider.CylinderRayIntersection(localRay, out hitNormal)) continue;
	
								_collisionBoxesScratch.Add(new CBSEntry {DockSite = dockSite, Shape = collider});
							}
						}
					}

					// Only this tile's dock candidates are scored, and the scratch list is cleared
					// afterwards.
					foreach(var box in _collisionBoxesScratch) {
						// Once any docked item was hit on this tile, empty sites are ignored, so
						// the item takes precedence over bare site colliders.
						if(pushDockCollision && box.DockSite.IsEmpty()) continue;
						Shape entryShape;
						entryShape = box.Shape;

						if(entryShape.RayIntersection(localRay, out hitNormal)) {
							// Here hitNormal holds the tile-local hit point, since adding
							// tileOrigin gives hitPoint. The score is the distance from the ray
							// start to the hit plus the distance from the hit to the path cell
							// centre.
							double dockSiteDistance = (hitNormal - localStartPoint).Length() + (hitNormal - localCenterPoint).Length();
							double handleTileDistance = (realLocation.ToTileCenterVector3D() - ray.Position).Length();
							bool resultDockCloser = false;
							// A dock entry wins when it is more than 0.04 closer than the best so
							// far. Within ±0.04, the entry whose tile centre is nearer the ray
							// origin wins.
							if(dockSiteDistance - shortestDistance < 0.04f) {
								if(dockSiteDistance - shortestDistance < -0.04f) resultDockCloser = true;
								else {
									resultDockCloser = handleTileDistance < shortestHandleDistance;
								}
							}

							if(resultDockCloser) {
								shortestDistance = dockSiteDistance;
								shortestHandleDistance = handleTileDistance;
								hitPoint = hitNormal + tileOrigin;
								dockSiteCollision = box.DockSite.DockSiteId;
								pushCollision = true;
							}
						}
					}
					_collisionBoxesScratch.Clear();

					// Plain collision boxes then compete on the same score and win only when
					// strictly smaller.
					foreach(CollisionBoxF box2 in collisionBoxes) {
						if(!Shape.BoxRayIntersection(box2.Min.X, box2.Max.X, box2.Min.Y, box2.Max.Y, box2.Min.Z, box2.Max.Z, localRay, out hitNormal)) {
							continue;
						}

						double pathThroughPoint = (hitNormal - localStartPoint).Length() + (hitNormal - localCenterPoint).Length();
						if(pathThroughPoint < shortestDistance) {
							shortestDistance = pathThroughPoint;
							hitPoint = hitNormal + tileOrigin;
							pushCollision = true;
						}
					}

					if(pushCollision) {
						collision = realLocation;
						// For multi-tile compounds, the hit is converted to coordinates relative
						// to the core cell. The piece whose relative offset is nearest is reported
						// as the collision tile.
						if(t.Configuration.CompoundComponent) {
							Vector3D realHit = hitPoint - new Vector3D(0.5) - (tileOrigin - drawablesTileOffset.ToVector3D());
							double shortestCenterDistance = 99999.0;
							t.Configuration.CompoundTiles(t, Vector3I.Zero, lyst);
							foreach(Pair<Vector3I, Tile> pair in lyst) {
								Pair<Vector3I, Tile> entry = pair;
								double distance;
								Vector3I relative = entry.A;
								distance = (relative.ToVector3D() - realHit).LengthSquared();
								if(distance < shortestCenterDistance) {
									collision = new Vector3I(realLocation.X + entry.A.X, realLocation.Y + entry.A.Y, realLocation.Z + entry.A.Z);
									shortestCenterDistance = distance;
								}
							}
						}
						// Adjacent is one step from the collision cell in the heading of the
						// bounding-box face that was entered.
						adjacent = collision + Vector3I.FromHeading(commonSide);
					}
				}
			}
			lyst.Clear();
			Allocator.Vector3ITileLystAllocator.Release(ref lyst);
			thickPathCache.ClearDontZero();

			// Any accepted hit lowered shortestDistance below the sentinel.
			return shortestDistance != 99999.0;
		}

		/// <summary>
		/// Fills rayResult from InnerEntityRayIntersect. EntityCursor is EntityId.NullEntityId when
		/// nothing was hit.
		/// </summary>
		public void EntityRayIntersect(RayD ray, long tag, double rayLimit, Entity self, ref EntityRayResult rayResult) {
			Entity entity;
			Vector3D hitPoint;
			var lookingAtEntity = InnerEntityRayIntersect(ray, rayLimit, self, out entity, out hitPoint);
			rayResult.EntityCursor = lookingAtEntity ? entity.Id : EntityId.NullEntityId;
			rayResult.EntityHitPoint = hitPoint;
			rayResult.LookingAtEntity = lookingAtEntity;
		}

		/// <summary>
		/// Result of an entity ray: whether an entity was hit, its id, and the hit point.
		/// </summary>
		public struct EntityRayResult {
			public bool LookingAtEntity;
			public EntityId EntityCursor;
			public Vector3D EntityHitPoint;

			public EntityRayResult(bool lookingAtEntity, EntityId entityCursor, Vector3D entityHitPoint) {
				LookingAtEntity = lookingAtEntity;
				EntityCursor = entityCursor;
				EntityHitPoint = entityHitPoint;
			}
		}

		/// <summary>
		/// Queued dock candidate for the current tile: the site and its shape in tile-local space.
		/// </summary>
		private struct CBSEntry {
			public DockSite DockSite;
			public Shape Shape;
		}

		/// <summary>
		/// Riser lift per unit of horizontal speed, used by the riser pass in InnerCollideMovement.
		/// </summary>
		public double RiserVelocityMultiplier = 1.5;
		/// <summary>
		/// Per-instance scratch for dock candidates, cleared after each tile in
		/// InnerTerrainRayIntersect.
		/// </summary>
		private readonly List<CBSEntry> _collisionBoxesScratch = new List<CBSEntry>();
		public abstract bool ReadTile(Vector3I cursor, TileAccessFlags accessFlags, ChunkFetchKind kind, EntityId entityId, out Tile result);
		public abstract bool ReadTile125Region(Vector3I position, TileAccessFlags accessFlags, ChunkFetchKind kind, EntityId entityId, out Tile[] tempTiles);
		public abstract bool ReadTile27Region(Vector3I position, TileAccessFlags accessFlags, ChunkFetchKind kind, EntityId entityId, out Tile[] tempTiles);
		public abstract bool ReadLighting(Vector3I position, TileAccessFlags accessFlags, ChunkFetchKind kind, EntityId entityId, out TileLight tileLight, out TileLight tileEmissive);
		public abstract bool DirectWriteTile(Vector3I position, Tile tile, TileAccessFlags accessFlags, ChunkFetchKind kind, EntityId entityId);
		public abstract void PriorityHintChunks(ChunkKey[] chunks, int count, ChunkFetchKind kind, EntityId entityId);
		public abstract EntityId AllocateNewEntityId();
		public abstract void AddEntity(Entity entity);
		public abstract void RestoredPersistedEntity(Entity entity);
		/// <summary>
		/// The collision code indexes the filled array as x + z*sizeX + y*sizeX*sizeZ over a block
		/// of the given size starting at position, and treats a false return as limbo.
		/// </summary>
		public abstract bool ReadTileIds(Vector3I position, Vector3I size, uint[] tileIds, ChunkFetch chunkScratch, TileAccessFlags accessFlags, ChunkFetchKind kind, EntityId entityId);
		public abstract Entity FindNearestEntityInRange(Vector3D position, float range, Func<Entity, bool> filter);
		public abstract bool TryGetEntity(EntityId entityId, out Entity entity);
		public abstract bool TryGetEntityByGUID(string guid, out Entity entity);
		public abstract void RemoveEntity(EntityId entityId);
		public abstract long ChunkTags(ChunkKey[] localChunks, int count, ChunkFetchKind kind, EntityId entityIds);
		public abstract TileStateEntityLogic FetchTileStateEntityLogic(Vector3I location, TileAccessFlags accessFlags, ChunkFetchKind kind, EntityId entityId);
		public abstract TileStateEntityLogic FetchTileStateEntityLogic(Vector3I location, TileAccessFlags accessFlags, ChunkFetchKind kind, EntityId entityId, out Tile tile);
		public abstract bool TryFetchTileStateEntityLogic(Vector3I location, TileAccessFlags accessFlags, ChunkFetchKind kind, EntityId entityId, out TileStateEntityLogic tileStateEntityLogic);
		public abstract DayNightCycle DayNightCycle();
		public abstract InterruptionManager InterruptionManager();
		public abstract Entity FindPlayerByName(string name);
		public abstract int GetPlayerCount();
		public abstract void FixUpBrokenCompoundTile(Vector3I location, ChunkFetchKind kind, EntityId entityId);
		public abstract EntityIdMap<Entity> AllEntities();
		public abstract int GetItemSellPrice(PlayerEntityLogic player, Item item);
		public abstract int GetItemBuyPrice(PlayerEntityLogic player, Item item);
		public abstract int GetItemStackSellPrice(PlayerEntityLogic player, ItemStack item);
		public abstract int GetItemStackBuyPrice(PlayerEntityLogic player, ItemStack item);
		public abstract void RegisterItemSale(ItemStack stack);
		public abstract void RegisterItemPurchase(ItemStack stack);
		public abstract void AdvanceTime(double amount);
		public abstract void AdvanceToTimeMinutes(int minutes, bool advanceDay = true);
		public abstract void AdvanceToTimePhase(float phase, bool advanceDay = true);
		public abstract void SetCreativeMode(bool value);
		public abstract bool IsCreativeModeEnabled();
		public abstract void FlushServerUniverseSettings(bool saveIdSource, bool flush);
		public abstract string GetWorldSeed();
		public abstract float GetWorldSize();
		public abstract bool GetCheated();
		public abstract void SetCheated();
		public abstract bool CalendarUpdatePending();
		public abstract void NotifyCalendarUpdated();
		public abstract void FindAllEntitiesInRange(Lyst<Entity> entities, Vector3D position, float range, Func<Entity, bool> filter);
		public abstract bool ReadTileRegion(Vector3I position, Vector3I size, Tile[] tiles, TileAccessFlags accessFlags, ChunkFetchKind kind, EntityId entityId);
		public abstract void ForAllEntitiesInRange(Vector3D position, float range, Action<Entity> item);
		public abstract void RegisterMerchant(MerchantDefinition definition, Entity merchant, MerchantDockTileStateEntityLogic dockTSE, Vector3I stallLocation, Vector3I? sellBoxLocation, bool Restored);
		public abstract bool GetMerchantDefinition(Vector3I stallLocation, out MerchantDefinition definition);
		public abstract void RemoveMerchant(Vector3I stallLocation, bool ignoreUnbreakable);
		public abstract void NotifyMerchant(MerchantNotificationType notification, Entity player, Vector3I stallLocation);
		public abstract bool IsMerchantEntityRegistered(EntityId merchantEntityId);
		public abstract void RegisterPet(EntityId pet);
		public abstract void RemovePet(EntityId pet);
		public abstract bool HasRegisteredShippingBox(Entity owner);
		public abstract void RegisterShippingBox(Entity shippingBox, Entity owner);
		public abstract void RemoveShippingBox(string owner, EntityId shippingBox);
		public abstract string HintUnclaimedShippingBox(EntityId shippingBox);
		public abstract bool TryQueueItemsForOrder(ItemStack stack, Entity player);
		public abstract void RequestPendingOrdersFor(Entity player);
		public abstract void CancelOrderInSlot(Entity player, int slot);
		public abstract void CancelAllOrders(Entity player);
		public abstract void ExpediteOrders(Entity player);
		public abstract bool ServerIsLocal();
		public abstract void PauseGame();
		public abstract void UnPauseGame();
		public abstract bool IsGamePaused();
		public abstract void StopTime(bool atMidday);
		public abstract void ResumeTime();
		public abstract bool IsTimeStopped();
		public abstract void RequestStopTime(bool request, Timestep newEpoch);
		public abstract bool FindTileAnchor(Vector3I location, TileAccessFlags accessFlags, ChunkFetchKind kind, EntityId entityId, out Vector3I vector3I);
		public abstract T ResolveTileComponent<T>(Tile tile) where T : class;
		public abstract bool WeatherWateringCrops(out string wateringPreventedNotificationCode);
		public abstract void SetWeather(string weatherId, bool FailLoudly = false);
		public abstract void SetToSeasonalSunnyWeather();
		public abstract string GetWeather();
		public abstract bool TryGetFestival(out FestivalDefinition definition);
		public abstract bool TryGetQuestFestival(out FestivalDefinition definition);
		public abstract void AddFishingCommand(EntityId player, FishingManager.FishingData command);
		public abstract bool PollFishingCommand(EntityId player, out FishingManager.FishingData command);
		public abstract bool GetWitheringPlants();
		public abstract void SetWitheringPlants(bool witherPlants);
		public abstract void GetPlayers(Lyst<Entity> players);
		public abstract bool NightTransitionActive();
		public abstract bool IsServer();
		public abstract void SendMail(string uid, MailItem mail, bool keepUnique);
		public abstract void SendMailToAll(MailItem mail, bool keepUnique);
		public abstract void FetchMail(string uid, MailItem[] inbox, int offset);
		public abstract void MarkMailRead(string uid, int mail, int offset);
		public abstract void ClaimMailItems(string uid, int mail, int offset);
		public abstract bool DoesUnclaimedMailItemsContainItem(string uid, Item item);
		public abstract void ClaimMailPetals(string uid, int mail, int offset);
		public abstract void DeleteMailItem(string uid, int mail, int offset);
		public abstract bool IsMailRead(string uid, MailItem mail);
		public abstract bool IsMailSent(string uid, MailItem mail);
		public abstract void UpdateMailPlayerDisplayName(string uid, string name);
		public abstract Dictionary<string, string> GetAllMailPlayers();
		public abstract void RequestDialoguePause(string player, Timestep step);
		public abstract void CancelDialoguePause(string player);
		public abstract int CountItemsWithCodeInMail(string uid, string code);
		public abstract void GetMailCount(string uid, out int mailCount, out int unreadMailCount);
		public abstract WorldGenInfo GetWorldGenInfo();
		public abstract void ProduceTotemUnbreakableEffect(Entity entity, Vector3I location, TileAccessFlags accessFlags, ChunkFetchKind kind, EntityId entityId);
		public abstract void UpdateTotemsFromDock(Vector3D location, Entity entity);

		/// <summary>
		/// Placement offset for the tile at location. It resolves compound fillers to their core,
		/// then adds offsets for each attach or push-out flag. Attached-below adds the lower tile's
		/// top offset plus that tile's own offset, taken from the overload below starting at
		/// recurse 1. Any failed read returns false.
		/// </summary>
		public bool TileOffset(Vector3I location, TileAccessFlags accessFlags, ChunkFetchKind kind, EntityId entityId, out Vector3F tileOffset) {
			tileOffset = Vector3F.Zero;
			Tile t;
			if(!FindReadCompoundTileCore(location, accessFlags, kind, entityId, out location, out t)) return false;
			// A second resolution step, taken when the first lookup still lands on a filler.
			if(t.Configuration.CompoundFiller) {
				if(!FindReadCompoundTileCore(location, accessFlags, kind, entityId, out location, out t)) return false;
			}
			if(t.Configuration.AttachToBelow) {
				Tile tb;
				if(!ReadTile(location + new Vector3I(0, -1, 0), accessFlags, kind, entityId, out tb)) return false;
				Vector3F below;
				if(!TileOffset(tb, location + new Vector3I(0, -1, 0), accessFlags, kind, entityId, out below, 1)) return false;
				tileOffset = new Vector3F(0f, tb.Configuration.TopOffset, 0f) + below;
			}
			// Attached-above replaces any earlier offset with only the bottom offset of the tile
			// above.
			if(t.Configuration.AttachToAbove) {
				Tile ta;
				if(!ReadTile(location + new Vector3I(0, 1, 0), accessFlags, kind, entityId, out ta)) return false;
				tileOffset = new Vector3F(0f, ta.Configuration.BottomOffset, 0f);
			}
			if(t.Configuration.AttachToSide) {
				Vector3I sideLocation = t.Configuration.RotatePosition(t, new Vector3I(0, 0, -1)) + location;
				Tile ts;
				if(!ReadTile(sideLocation, accessFlags, kind, entityId, out ts)) return false;
				tileOffset += ts.Configuration.SideOffset(t);
			}
			// For compound pieces, the four neighbours lie one cell past the compound's relative
			// bounds on -X, +X, -Z and +Z.
			if(t.Configuration.WallPushOut) {
				Vector3I rightLocation;
				Vector3I backLocation;
				Vector3I leftLocation;
				Vector3I frontLocation;
				if(t.Configuration.CompoundComponent) {
					Vector3I boundsMin;
					Vector3I boundsMax;
					t.Configuration.CompoundRelativeBounds(t, out boundsMin, out boundsMax);
					leftLocation = new Vector3I(boundsMin.X - 1, 0, 0) + location;
					frontLocation = new Vector3I(0, 0, boundsMin.Z - 1) + location;
					rightLocation = new Vector3I(boundsMax.X + 1, 0, 0) + location;
					backLocation = new Vector3I(0, 0, boundsMax.Z + 1) + location;
				} else {
					leftLocation = new Vector3I(-1, 0, 0) + location;
					frontLocation = new Vector3I(0, 0, -1) + location;
					rightLocation = new Vector3I(1, 0, 0) + location;
					backLocation = new Vector3I(0, 0, 1) + location;
				};
				Tile left;
				Tile right;
				Tile front;
				Tile back;
				if(!ReadTile(leftLocation, accessFlags, kind, entityId, out left) 
				   || !ReadTile(rightLocation, accessFlags, kind, entityId, out right) 
				   || !ReadTile(frontLocation, accessFlags, kind, entityId, out front)
				   || !ReadTile(backLocation, accessFlags, kind, entityId, out back)) return false;
				tileOffset += left.Configuration.SideOffset(Axis.NegativeX);
				tileOffset += right.Configuration.SideOffset(Axis.PositiveX);
				tileOffset += front.Configuration.SideOffset(Axis.NegativeZ);
				tileOffset += back.Configuration.SideOffset(Axis.PositiveZ);
			}

			return true;
		}

		/// <summary>
		/// Offset for a tile already read at location. Attached-below recurses down the column
		/// while recurse is below 2. Starting at 0, a stack of A on B on C on D gives A the summed
		/// top offsets of B, C and D, and anything deeper is ignored. Any failed read returns
		/// false.
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
		[System.Runtime.TargetedPatchingOptOut("Performance")]
		public bool TileOffset(Tile tile, Vector3I location, TileAccessFlags accessFlags, ChunkFetchKind kind, EntityId entityId,
			out Vector3F tileOffset, int recurse = 0) {
			tileOffset = Vector3F.Zero;

			// Filler tiles switch to their core's tile and location before the flags are checked.
			if(tile.Configuration.CompoundFiller) {
				if(!FindReadCompoundTileCore(location, accessFlags, kind, entityId, out location, out tile)) return false;
			}

			if(tile.Configuration.AttachToBelow) {
				Tile bottom;
				Vector3I belowLocation = location;
				belowLocation.Y--;
				if(!ReadTile(belowLocation, accessFlags, kind, entityId, out bottom)) return false;
				Vector3F belowBelow;
				if(recurse < 2) {
					if(!TileOffset(bottom, belowLocation, accessFlags, kind, entityId, out belowBelow, recurse + 1)) return false;
				} else belowBelow = Vector3F.Zero;

				tileOffset = belowBelow;
				tileOffset.Y +=  bottom.Configuration.TopOffset;
			}

			// Attached-above discards the below offset and uses only the bottom offset of the tile
			// above.
			if(tile.Configuration.AttachToAbove) {
				Tile top;
				Vector3I above = location;
				above.Y++;
				if(!ReadTile(above, accessFlags, kind, entityId, out top)) return false;
				tileOffset = Vector3F.Zero;
				tileOffset.Y = top.Configuration.BottomOffset;
			}

			// The tile behind is found by rotating (0,0,-1) with the tile's orientation.
			if(tile.Configuration.AttachToSide) {
				Vector3I backPosition = tile.Configuration.RotatePosition(tile, Vector3I.AntiUnitZ);
				backPosition.X += location.X;
				backPosition.Y += location.Y;
				backPosition.Z += location.Z;
				Tile back;
				if(!ReadTile(backPosition, accessFlags, kind, entityId, out back)) return false;
				Vector3F sideOffset = back.Configuration.SideOffset(tile);
				tileOffset.X += sideOffset.X;
				tileOffset.Y += sideOffset.Y;
				tileOffset.Z += sideOffset.Z;
			}

			// readR holds the -X neighbour and feeds left with Axis.NegativeX. readL holds +X and
			// feeds right. For compound pieces these sit one cell past the compound's relative
			// bounds.
			if(tile.Configuration.WallPushOut) {
				Vector3I readL;
				Vector3I readR;
				Vector3I readF;
				Vector3I readB;
				if(tile.Configuration.CompoundComponent) {
					Vector3I bottomLeft;
					Vector3I topRight;
					tile.Configuration.CompoundRelativeBounds(tile, out bottomLeft, out topRight);
					readR = location;
					readF = location;
					readL = location;
					readB = location;
					readR.X += bottomLeft.X - 1;
					readF.Z += bottomLeft.Z - 1;
					readL.X += topRight.X + 1;
					readB.Z += topRight.Z + 1;
				} else {
					readR = new Vector3I(-1, 0, 0) + location;
					readF = new Vector3I(0, 0, -1) + location;
					readL = new Vector3I(1, 0, 0) + location;
					readB = new Vector3I(0, 0, 1) + location;
				}
				Tile left;
				Tile right;
				Tile front;
				Tile back;
				if(!ReadTile(readR, accessFlags, kind, entityId, out left) 
					|| !ReadTile(readL, accessFlags, kind, entityId, out right) 
					|| !ReadTile(readF, accessFlags, kind, entityId, out front)
					|| !ReadTile(readB, accessFlags, kind, entityId, out back)) return false;
				tileOffset += left.Configuration.SideOffset(Axis.NegativeX);
				tileOffset += right.Configuration.SideOffset(Axis.PositiveX);
				tileOffset += front.Configuration.SideOffset(Axis.NegativeZ);
				tileOffset += back.Configuration.SideOffset(Axis.PositiveZ);
			}
			// Offsets from several flags add together, except that attached-above resets the
			// running offset before its value is applied.
			return true;
		}
	}
}
