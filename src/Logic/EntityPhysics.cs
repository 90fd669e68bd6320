/*
 * Simulates the motion of one entity in a block world and saves that state to a Blob. Callers add
 * forces into _acceleration between ticks, through AddForce or the gravity, friction, intent and
 * push helpers built on it. Update then selects the chunks around the entity, sends their priority
 * hints and reads a region tag. For entities with physics that are not avatar-controlled, it runs
 * UpdatePhysics, which integrates velocity and position, asks the facade to resolve collisions,
 * settles the idle state and nudges stuck bodies out of solid tiles. Store writes the
 * configuration only after NeedsStorage has flagged a change, and writes the moving state on every
 * call; Restore reads both back, and ApplyAvatarPhysics drops snapshots whose revision is older
 * than the local one.
 */
using System;
using System.Threading;
using Plukit.Base;
using Dornenor.Characters;
using Dornenor.Core;
using Dornenor.Items;
using Dornenor.Tiles;
using Dornenor.Trace;
using TraceKeys=Dornenor.Trace.TraceKeys;

namespace Dornenor.Logic
{
    public sealed class EntityPhysics
    {
        /// <summary>
        /// Forces added since the last physics step. UpdatePhysics averages this with
        /// _accelerationPrev, then shifts it there and clears it, so each force acts over two steps
        /// at half weight.
        /// </summary>
        private Vector3D _acceleration;
        private Vector3D _accelerationPrev;
        /// <summary>
        /// Snapshot fields taken when a step leaves the entity in place. While Idle, UpdatePhysics
        /// compares the current position, last acceleration and region tag against them, and any
        /// change wakes the entity.
        /// </summary>
        private long _idleChunkTag;
        private Vector3D _idleAcceleration;
        private Vector3D _idlePosition;
        /// <summary>
        /// Chunk keys around the entity, built from _localChunksTemplate. Index 0 is always the
        /// chunk that holds the entity, and Update rebuilds the array only when the entity leaves
        /// that chunk.
        /// </summary>
        private ChunkKey[] _localChunks;
        private ChunkFetchKind _priorityHintKind;
        private EntityId _priorityHintEntityId;

        /// <summary>
        /// Default template holding only the zero offset, so only the entity's own chunk is hinted
        /// and tagged.
        /// </summary>
        public static Vector3I[] ZeroRadius = new[]
        {
            new Vector3I(0, 0, 0)
        };

        private Vector3I[] _localChunksTemplate = ZeroRadius;

        /// <summary>
        /// Shared by every instance and advanced atomically in NeedsStorage, so revisions handed
        /// out across instances and threads do not repeat.
        /// </summary>
        private static int _revisionSource = 0;

        /// <summary>
        /// Set by the last physics step. While it is true, AddGravity always pulls and
        /// AddGroundFriction does nothing.
        /// </summary>
        private bool _stuck = false;

        public Vector3D Position { get; private set; }
        public Vector3D Velocity;
        /// <summary>
        /// Velocity before the current step's integration. AddGroundFriction reads it to require a
        /// small vertical speed on two steps in a row.
        /// </summary>
        private Vector3D _prevVelocity;

        public ChunkKey PositionChunkKey { get; private set; }
        public Shape BoundingShape;
        public Shape RiserShape;
        public Shape CollisionShape;

        public float AirResistance;
        public float StandingResistance;

        /// <summary>
        /// Block the entity stands on, or null when airborne. It selects StandingResistance over
        /// AirResistance and gates gravity and friction.
        /// </summary>
        public Vector3I? StandingPosition;

        /// <summary>
        /// Tag returned by the facade for the local chunks. A change between steps wakes an idle
        /// entity; Restore sets it to -1 until the next Update overwrites it.
        /// </summary>
        public long RegionChunkTag { get; private set; }

        public bool HasPhysics;
        public bool Idle { get; private set; }
        public bool AvatarControl;
        public bool SuppressStuckDeflection = false;
        public bool ImproveStandingPosition = false;
        public bool NoClip { get; private set; } = false;

        public long Revision { get; private set; }
        public Timestep LatestUpdateTimestep { get; internal set; }

        public float MovementDot { get; private set; }
        public Heading Deviation { get; private set; }
        public bool ForceNonDefaultCollisionBox { get; private set; }

        /// <summary>
        /// Tie-breakers for the stuck deflection on each axis. Each is set from the sign of the
        /// last deflection, so a body with open space on both sides keeps moving the same way on
        /// consecutive steps.
        /// </summary>
        private bool _stuckXPreference = false;
        private bool _stuckYPreference = false;
        private bool _stuckZPreference = false;
        
        /// <summary>
        /// Passed by ref to CollideMovement on every non-idle step and reused; the result fields
        /// are read right after each call.
        /// </summary>
        private EntityUniverseFacade.CollideQuery _movementCacheQuery;
        private EntityUniverseFacade.CollideResult _movementCacheResult;

        /// <summary>
        /// Root blob plus entries bound once in the blob constructor, so Store can write the
        /// per-step values without looking keys up again. Instances built with the parameterless
        /// constructor have no bindings.
        /// </summary>
        private readonly Blob _storageBlob;
        private readonly BlobEntry _storageBlobPositionX;
        private readonly BlobEntry _storageBlobPositionY;
        private readonly BlobEntry _storageBlobPositionZ;
        private readonly BlobEntry _storageBlobVelocityX;
        private readonly BlobEntry _storageBlobVelocityY;
        private readonly BlobEntry _storageBlobVelocityZ;
        private readonly BlobEntry _storageBlobAccelerationX;
        private readonly BlobEntry _storageBlobAccelerationY;
        private readonly BlobEntry _storageBlobAccelerationZ;
        private readonly BlobEntry _storageBlobAccelerationPrevX;
        private readonly BlobEntry _storageBlobAccelerationPrevY;
        private readonly BlobEntry _storageBlobAccelerationPrevZ;
        private readonly BlobEntry _storageBlobStandingPositionX;
        private readonly BlobEntry _storageBlobStandingPositionY;
        private readonly BlobEntry _storageBlobStandingPositionZ;
        private readonly BlobEntry _storageBlobStanding;
        private readonly BlobEntry _storageBlobRevision;

        /// <summary>
        /// Starts true so the first Store writes the configuration. NeedsStorage sets it again
        /// after every configuration change.
        /// </summary>
        private bool _needsStorage = true;
        /// <summary>
        /// Passed by ref into CollideMovement, which may change it. It starts true and Teleport
        /// sets it back to true.
        /// </summary>
        private bool _forceRise = true;

        public EntityPhysics()
        {

        }

        /// <summary>
        /// Binds the revision, vector components and standing flag under the same keys that Restore
        /// reads, so a blob written by Store can be restored later.
        /// </summary>
        public EntityPhysics(Blob blob)
        {
            _storageBlob = blob;
            _storageBlobRevision = blob.Bind("revision", BlobEntryKind.Long);
            _storageBlobPositionX = blob.FetchBlob("position").Bind("x", BlobEntryKind.Double);
            _storageBlobPositionY = blob.FetchBlob("position").Bind("y", BlobEntryKind.Double);
            _storageBlobPositionZ = blob.FetchBlob("position").Bind("z", BlobEntryKind.Double);
            _storageBlobVelocityX = blob.FetchBlob("velocity").Bind("x", BlobEntryKind.Double);
            _storageBlobVelocityY = blob.FetchBlob("velocity").Bind("y", BlobEntryKind.Double);
            _storageBlobVelocityZ = blob.FetchBlob("velocity").Bind("z", BlobEntryKind.Double);
            _storageBlobAccelerationX = blob.FetchBlob("acceleration").Bind("x", BlobEntryKind.Double);
            _storageBlobAccelerationY = blob.FetchBlob("acceleration").Bind("y", BlobEntryKind.Double);
            _storageBlobAccelerationZ = blob.FetchBlob("acceleration").Bind("z", BlobEntryKind.Double);
            _storageBlobAccelerationPrevX = blob.FetchBlob("accelerationPrev").Bind("x", BlobEntryKind.Double);
            _storageBlobAccelerationPrevY = blob.FetchBlob("accelerationPrev").Bind("y", BlobEntryKind.Double);
            _storageBlobAccelerationPrevZ = blob.FetchBlob("accelerationPrev").Bind("z", BlobEntryKind.Double);
            _storageBlobStandingPositionX = blob.FetchBlob("standingPosition").Bind("x", BlobEntryKind.Long);
            _storageBlobStandingPositionY = blob.FetchBlob("standingPosition").Bind("y", BlobEntryKind.Long);
            _storageBlobStandingPositionZ = blob.FetchBlob("standingPosition").Bind("z", BlobEntryKind.Long);
            _storageBlobStanding = blob.Bind("standing", BlobEntryKind.Boolean);
        }

        /// <summary>
        /// One tick for the entity: refreshes the local chunk set, sends priority hints, reads the
        /// region tag, and runs physics only when HasPhysics is set and AvatarControl is clear.
        /// </summary>
        public void Update(Timestep step, EntityUniverseFacade facade, EntityId entityId, bool player)
        {
            using (new TraceScope(TraceKeys.EntityPhysics_Update))
            {
                // For avatar-controlled entities the timestep comes from ApplyAvatarPhysics
                // instead, so it is not overwritten here.
                if (!AvatarControl)
                {
                    LatestUpdateTimestep = step;
                }

                var pc = Vector3I.QhFloor(Position);
                if (_localChunks == null || !_localChunks[0].Contains(pc))
                {
                    // The array is reallocated only when its length no longer matches the
                    // template, for example after PriorityChunkRadius changed the radius.
                    if (_localChunks == null || _localChunks.Length != _localChunksTemplate.Length)
                    {
                        _localChunks = new ChunkKey[_localChunksTemplate.Length];
                    }
                    _localChunks[0] = new ChunkKey(pc);
                    // Offsets are applied to the chunk's own coordinate rather than the raw
                    // position, so neighbour keys line up with chunk boundaries.
                    pc = _localChunks[0].Vector3I();
                    // Starts at 1 because slot 0 already holds the entity's chunk; this relies on
                    // template[0] being the zero offset.
                    for (var i = 1; i < _localChunksTemplate.Length; i++)
                    {
                        _localChunks[i] = new ChunkKey(pc + _localChunksTemplate[i]);
                    }
                }

                facade.PriorityHintChunks(_localChunks, _localChunks.Length,
                    _priorityHintKind, _priorityHintEntityId);

                // Only the first 27 chunks feed the tag; after the length sort these are the
                // nearest ones, which is the full cube for radius 1.
                RegionChunkTag = facade.ChunkTags(_localChunks, Math.Min(27, _localChunks.Length),
                    player ? ChunkFetchKind.AvatarPhysics : ChunkFetchKind.EntityPhysics, EntityId.NullEntityId);

                if (HasPhysics && !AvatarControl)
                {
                    UpdatePhysics(facade, entityId, player);
                }
                else
                {
                    // Entities without simulated physics, or moved by an avatar, are marked idle;
                    // when physics resumes, UpdatePhysics wakes them only if the snapshot no
                    // longer matches.
                    Idle = true;
                }
            }
        }

        /// <summary>
        /// Integrates with the trapezoid rule: velocity gains the average of this and last step's
        /// acceleration, and position gains the average of old and new velocity. The target
        /// position then goes through collision, the idle test and stuck deflection. Example:
        /// accelerations (0,-2,0) on both steps add (0,-4,0)*HalfStepUnit to velocity.
        /// </summary>
        private void UpdatePhysics(EntityUniverseFacade facade, EntityId fetchEntityId, bool player)
        {
            // Failing here keeps a NaN from spreading into position, velocity and the stored blob.
            if (Position.IsNan()) throw new Exception("Position is not allowed to be NaN");
            if (Velocity.IsNan()) throw new Exception("Velocity is not allowed to be NaN");
            if (_acceleration.IsNan()) throw new Exception("_acceleration is not allowed to be NaN");
            if (_accelerationPrev.IsNan()) throw new Exception("_accelerationPrev is not allowed to be NaN");

            _prevVelocity = Velocity;

            var velocity = _prevVelocity + ((_acceleration + _accelerationPrev) * Constants.HalfStepUnit);
            // Clamping keeps the direction and caps the speed at MaxEntityVelocity.
            if (velocity.Length() > Constants.MaxEntityVelocity)
            {
                velocity = velocity.Normalized() * Constants.MaxEntityVelocity;
            }

            _stuck = false;
            // Forces added after this point build up for the next step; the ones just used become
            // the previous acceleration.
            _accelerationPrev = _acceleration;
            _acceleration = Vector3D.Zero;
            var previousPosition = Position;

            // Target position before collision. It is also kept as the intended path for
            // MovementDot and Deviation below.
            var position = Position + ((velocity + _prevVelocity) * Constants.HalfStepUnit);

            if (Idle)
            {
                var deltaPos = (Position - _idlePosition);
                var deltaAccel = (_accelerationPrev - _idleAcceleration);

                // A squared drift or acceleration change above TrivialLengthSquared, or a
                // different region tag, ends the idle state, so collision runs again this step.
                if (deltaPos.LengthSquared() > Constants.TrivialLengthSquared || deltaAccel.LengthSquared() > Constants.TrivialLengthSquared
                    || RegionChunkTag != _idleChunkTag)
                {
                    Idle = false;
                }
            }

            if (!Idle)
            {
                var kind = player ? ChunkFetchKind.AvatarPhysics : ChunkFetchKind.EntityPhysics;
                // Only avatar fetches carry the entity id; every other entity fetches anonymously.
                if (!player) fetchEntityId = EntityId.NullEntityId;

                Vector3D newPosition;
                Vector3D newVelocity;
                bool stuck;
                bool limbo;
                Vector3I? standingPosition;

                // In NoClip mode collision is skipped and the whole displacement becomes the new
                // velocity, before the conversion by StepUnit further down.
                if (NoClip)
                {
                    newPosition = position;
                    newVelocity = newPosition - Position;

                    stuck = false;
                    limbo = false;
                    standingPosition = null;
                }
                else
                {
                    facade.CollideMovement(Position, position,
                        BoundingShape, RiserShape, CollisionShape,
                        RegionChunkTag, ImproveStandingPosition, kind, fetchEntityId,
                        ref _movementCacheQuery, ref _movementCacheResult,
                        ref _forceRise);

                    newPosition = _movementCacheResult.AdjustedPosition;
                    newVelocity = _movementCacheResult.AdjustedVelocity;
                    stuck = _movementCacheResult.Stuck;
                    limbo = _movementCacheResult.Limbo;
                    standingPosition = _movementCacheResult.StandingPosition;
                }

                // Here a stuck result still moves the body normally, but no deflection is applied.
                if (SuppressStuckDeflection) stuck = false;

                // The entity may go idle only if this step did not move it. Since UpdatePhysics
                // runs only with HasPhysics set, the test reduces to: not in limbo, not stuck, and
                // standing or NoClip.
                if (newPosition == Position)
                {
                    _idlePosition = Position;
                    _idleAcceleration = _accelerationPrev;
                    _idleChunkTag = RegionChunkTag;
                    Idle = !limbo && !stuck && (!(!standingPosition.HasValue && !NoClip) || !HasPhysics);
                    if (Idle)
                    {
                        // Clearing velocity keeps the idle entity from carrying drift into the
                        // step that wakes it.
                        newVelocity = Vector3D.Zero;
                    }
                }

                // A limbo result leaves position, velocity and standing state untouched for this
                // step; only _stuck is updated.
                if (!limbo)
                {
                    StandingPosition = standingPosition;

                    Position = newPosition;

                    if (stuck)
                    {
                        // The stuck nudge works on the block grid around the floored position. The
                        // six face neighbours are checked for open tiles, and all 26 neighbours
                        // for colliding tiles within reach.
                        var py = Vector3I.QhFloor(Position);

                        var center = Position + CollisionShape.Center;
                        var shape = CollisionShape.Radius;
                        // The squared largest radius of the collision shape is the reach: a
                        // colliding tile counts as touching when its nearest point lies within
                        // that distance of the shape centre.
                        var lengthSquared = shape.MaxAxisLength();
                        lengthSquared *= lengthSquared;

                        bool xp = false;
                        bool xm = false;
                        bool yp = false;
                        bool ym = false;
                        bool zp = false;
                        bool zm = false;

                        bool xpCheck = false;
                        bool xmCheck = false;
                        bool ypCheck = false;
                        bool ymCheck = false;
                        bool zpCheck = false;
                        bool zmCheck = false;

                        Vector3I origin;
                        Tile tile;
                        // The *Check flags mark open face neighbours, which are the candidate
                        // escape directions.
                        if (facade.FindReadCompoundTileCore(py + Vector3I.UnitY, TileAccessFlags.None, kind, fetchEntityId, out origin, out tile)) if (tile.Configuration.Open) ypCheck = true;
                        if (facade.FindReadCompoundTileCore(py - Vector3I.UnitY, TileAccessFlags.None, kind, fetchEntityId, out origin, out tile)) if (tile.Configuration.Open) ymCheck = true;
                        if (facade.FindReadCompoundTileCore(py + Vector3I.UnitX, TileAccessFlags.None, kind, fetchEntityId, out origin, out tile)) if (tile.Configuration.Open) xpCheck = true;
                        if (facade.FindReadCompoundTileCore(py - Vector3I.UnitX, TileAccessFlags.None, kind, fetchEntityId, out origin, out tile)) if (tile.Configuration.Open) xmCheck = true;
                        if (facade.FindReadCompoundTileCore(py + Vector3I.UnitZ, TileAccessFlags.None, kind, fetchEntityId, out origin, out tile)) if (tile.Configuration.Open) zpCheck = true;
                        if (facade.FindReadCompoundTileCore(py - Vector3I.UnitZ, TileAccessFlags.None, kind, fetchEntityId, out origin, out tile)) if (tile.Configuration.Open) zmCheck = true;

                        for (var dy = -1; dy <= 1; dy++)
                        {
                            for (var dz = -1; dz <= 1; dz++)
                            {
                                for (var dx = -1; dx <= 1; dx++)
                                {
                                    if (dx == 0 && dy == 0 && dz == 0) { continue; }

                                    // Diagonal neighbours also set the side flags, so a touching
                                    // tile at (1,1,0) marks both xp and yp.
                                    if (facade.FindReadCompoundTileCore(py + new Vector3I(dx, dy, dz), TileAccessFlags.None, kind, fetchEntityId, out origin, out tile))
                                    {
                                        if (tile.Configuration.Collision)
                                        {

                                            var nearest = tile.Configuration.NearestPointToBoundingBox(py + new Vector3I(dx, dy, dz), tile.Variant(), center);
                                            var distanceSquared=(nearest - center).LengthSquared();

                                            if (distanceSquared <= lengthSquared)
                                            {
                                                if (dx == 1) xp = true;
                                                if (dx == -1) xm = true;
                                                if (dy == 1) yp = true;
                                                if (dy == -1) ym = true;
                                                if (dz == 1) zp = true;
                                                if (dz == -1) zm = true;
                                            }
                                        }
                                    }
                                }
                            }
                        }


                        // A true flag pushes in the direction named after the "m" or "p" in its
                        // name. Example: -X face open, contact on +X only, so xmDismissed and the
                        // body moves toward -X. When both faces are open and neither side touches,
                        // the X preference decides the way.
                        var xmDismissed = (xmCheck && xp && !xm) || (!_stuckXPreference && (xmCheck && xpCheck && !xp && !xm));
                        var xpDismissed = (xpCheck && xm && !xp) || (_stuckXPreference && (xmCheck && xpCheck && !xp && !xm));

                        // These apply a weaker push of 0.2 along X, for cases where one X face is
                        // closed or both sides touch; the direction is away from the contact or
                        // toward the open face.
                        var zpDismissed = (!xmCheck && !xpCheck && xp && !xm) || (xmCheck && !xpCheck && !xp) ||
                                            (xmCheck && !xpCheck && xp && xm) ||
                                            (!_stuckXPreference && xmCheck && xpCheck && xp && xm);

                        var zmDismissed = (!xpCheck && !xmCheck && xm && !xp) || (xpCheck && !xmCheck && !xm) ||
                                            (xpCheck && !xmCheck && xm && xp) ||
                                            (_stuckXPreference && xmCheck && xpCheck && xp && xm);



                        // Same rules along Y with the Y preference. The xz-named flags are the 0.2
                        // pushes along Y.
                        var ymDismissed = (ymCheck && yp && !ym) || (!_stuckYPreference && (ypCheck && ymCheck && !yp && !ym));
                        var ypDismissed = (ypCheck && ym && !yp) || (_stuckYPreference && (ypCheck && ymCheck && !yp && !ym));

                        var xzpDismissed = (!ymCheck && !ypCheck && yp && !ym) || (ymCheck && !ypCheck && !yp) ||
                                            (ymCheck && !ypCheck && yp && ym) ||
                                            (!_stuckYPreference && ymCheck && ypCheck && yp && ym);

                        var xzmDismissed = (!ypCheck && !ymCheck && ym && !yp) || (ypCheck && !ymCheck && !ym) ||
                                            (ypCheck && !ymCheck && ym && yp) ||
                                            (_stuckYPreference && ymCheck && ypCheck && yp && ym);



                        // Same rules along Z with the Z preference. The Z-suffixed flags drive
                        // deflection.Z.
                        var xmDismissedZ = (zmCheck && zp && !zm) || (!_stuckZPreference && (zmCheck && zpCheck && !zp && !zm));
                        var xpDismissedZ = (zpCheck && zm && !zp) || (_stuckZPreference && (zmCheck && zpCheck && !zp && !zm));

                        var zpDismissedZ = (!zmCheck && !zpCheck && zp && !zm) || (zmCheck && !zpCheck && !zp) ||
                                            (zmCheck && !zpCheck && zp && zm) ||
                                            (!_stuckZPreference && zmCheck && zpCheck && zp && zm);

                        var zmDismissedZ = (!zpCheck && !zmCheck && zm && !zp) || (zpCheck && !zmCheck && !zm) ||
                                            (zpCheck && !zmCheck && zm && zp) ||
                                            (_stuckZPreference && zmCheck && zpCheck && zp && zm);



                        // If no full push was chosen on any axis, the body moves vertically: down
                        // when the tile below is open, by preference when its own tile is open,
                        // and up otherwise.
                        if (!xmDismissed && !xpDismissed && !xmDismissedZ && !xpDismissedZ && !ymDismissed && !ypDismissed)
                        {
                            if (ymCheck) ymDismissed = true;
                            else if (facade.FindReadCompoundTileCore(py, TileAccessFlags.None, kind, fetchEntityId, out origin, out tile) && tile.Configuration.Open)
                            {
                                if (_stuckYPreference) ypDismissed = true;
                                else ymDismissed = true;
                            }
                            else ypDismissed = true;
                        }

                        var deflection = Vector3D.Zero;
                        if (xmDismissed) deflection.X--;
                        if (xpDismissed) deflection.X++;
                        if (zpDismissed) deflection.X -= 0.2;
                        if (zmDismissed) deflection.X += 0.2;

                        if (ymDismissed) deflection.Y--;
                        if (ypDismissed) deflection.Y++;
                        if (xzpDismissed) deflection.Y -= 0.2;
                        if (xzmDismissed) deflection.Y += 0.2;

                        if (xmDismissedZ) deflection.Z--;
                        if (xpDismissedZ) deflection.Z++;
                        if (zpDismissedZ) deflection.Z -= 0.2;
                        if (zmDismissedZ) deflection.Z += 0.2;

                        // Storing each sign makes the next stuck step break ties the same way.
                        _stuckXPreference = deflection.X > 0.0d;
                        _stuckYPreference = deflection.Y > 0.0d;
                        _stuckZPreference = deflection.Z > 0.0d;

                        // Normalising makes the nudge a fixed length, StuckDeflectionOffsetFactor,
                        // whatever mix of full and 0.2 pushes was chosen.
                        deflection = deflection.Normalized();
                        deflection *= Constants.StuckDeflectionOffsetFactor;

                        Position += deflection;
                    }
                    else
                    {
                        // Only the Y preference resets once the body is free; the X and Z
                        // preferences carry over.
                        _stuckYPreference = false;
                    }

                    // Recomputed after the deflection, which may have moved the body into another
                    // chunk.
                    PositionChunkKey = new ChunkKey(Position);

                    // The adjusted velocity is a per-step displacement, as in the NoClip branch,
                    // so dividing by StepUnit converts it back to a rate.
                    Velocity = newVelocity;
                    Velocity.X /= Constants.StepUnit;
                    Velocity.Y /= Constants.StepUnit;
                    Velocity.Z /= Constants.StepUnit;
                }

                _stuck = stuck;
            }

            // MovementDot is the dot product of the intended and actual displacements divided by
            // the squared actual distance. It is 1 when the body moved as intended. Example:
            // intended (2,0,0), actual (1,0,0) gives 2. Deviation is the heading of the actual
            // move minus that of the intended move.
            var delta = (Position - previousPosition).Length();
            if (delta >= Constants.TrivialLength)
            {
                var invDist = 1.0 / delta;
                MovementDot = (float)Vector3D.Dot((position - previousPosition) * invDist, (Position - previousPosition) * invDist);

                var w = Heading.FromVector(position - previousPosition);
                var a = Heading.FromVector(Position - previousPosition);
                Deviation = a - w;
            }
            else
            {
                // Idle or blocked steps with under TrivialLength of movement report no deviation.
                MovementDot = 1.0f;
                Deviation = Heading.Zero;
            }
        }

        /// <summary>
        /// Builds the offset cube of side 2*radius+1, spaced 8 apart, and sorts it by length so the
        /// zero offset comes first, as Update requires. Example: radius 1 gives 27 offsets. The
        /// ranges are equal, so the swapped x and z order still covers the same set.
        /// </summary>
        public void PriorityChunkRadius(int radius, ChunkFetchKind priorityHintKind, EntityId entityId)
        {
            _priorityHintKind = priorityHintKind;
            _priorityHintEntityId = entityId;

            if (radius == 0)
            {
                _localChunksTemplate = ZeroRadius;
            }
            else
            {
                var boxSize = 1 + (radius * 2);
                _localChunksTemplate = new Vector3I[boxSize * boxSize * boxSize];
                var i = 0;

                for (var y = -radius; y <= radius; y++)
                {
                    for (var x = -radius; x <= radius; x++)
                    {
                        for (var z = -radius; z <= radius; z++)
                        {
                            _localChunksTemplate[i++] = new Vector3I(z, y, x) * 8;
                        }
                    }

                }

                Array.Sort(_localChunksTemplate, Vector3I.LengthComparison);
            }
        }

        /// <summary>
        /// Forces only build up here; UpdatePhysics consumes them on the next step.
        /// </summary>
        public void AddForce(Vector3D force)
        {
            if (force.IsNan()) throw new Exception("force is not allowed to be NaN");
            _acceleration += force;
        }

        /// <summary>
        /// Clearing both acceleration terms as well as velocity keeps the averaged integration from
        /// reintroducing motion on the next step.
        /// </summary>
        public void Stop()
        {
            _acceleration = default(Vector3D);
            _accelerationPrev = default(Vector3D);
            Velocity = default(Vector3D);
        }

        /// <summary>
        /// Pulls down when stuck, airborne, or still rising, so a jump is not cut short by a stale
        /// standing position.
        /// </summary>
        public void AddGravity()
        {
            if (_stuck || StandingPosition == null || Velocity.Y > 0.0)
            {
                AddForce(Constants.Gravity);
            }
        }

        /// <summary>
        /// Applies only when standing, not stuck, and the vertical speed has stayed under the
        /// activation threshold over two steps, so landings and takeoffs get no friction. The force
        /// scales the whole current velocity by GroundFrictionFactor.
        /// </summary>
        public void AddGroundFriction()
        {
            if (_stuck || StandingPosition == null)
            {
                return;
            }
            if (!(_prevVelocity.Y < Constants.GroundFrictionActivationVelocity && _prevVelocity.Y > -Constants.GroundFrictionActivationVelocity &&
                Velocity.Y < Constants.GroundFrictionActivationVelocity && Velocity.Y > -Constants.GroundFrictionActivationVelocity))
            {
                return;
            }

            AddForce(Velocity * Constants.GroundFrictionFactor);
        }

        /// <summary>
        /// Checks only the top and bottom points of the collision and riser shapes along Y;
        /// horizontal extent is not checked.
        /// </summary>
        public void ValidateBoundingShape()
        {
            if (!BoundingShape.Contains(CollisionShape.Center + new Vector3D(0, CollisionShape.Radius.Y, 0)))
                throw new Exception("Invalid character collision model, collision extends above bounding shape");
            if (!BoundingShape.Contains(CollisionShape.Center - new Vector3D(0, CollisionShape.Radius.Y, 0)))
                throw new Exception("Invalid character collision model, collision extends below bounding shape");
            if (!BoundingShape.Contains(RiserShape.Center + new Vector3D(0, RiserShape.Radius.Y, 0)))
                throw new Exception("Invalid character collision model, riser extends above bounding shape");
            if (!BoundingShape.Contains(RiserShape.Center - new Vector3D(0, RiserShape.Radius.Y, 0)))
                throw new Exception("Invalid character collision model, riser extens below bounding shape");
        }

        /// <summary>
        /// Steers the horizontal velocity toward an intent. The force points along the difference,
        /// and its size is the difference capped by the standing or air resistance, divided by
        /// StepUnit. Example: current (0,0), intent (3,4), resistance 2: (1.2,0,1.6)/StepUnit. The
        /// Vector2D Y maps to world Z.
        /// </summary>
        public void ApplyIntentVelocity2D(Vector2D intentVelocity)
        {
            var currentVelocity = new Vector2D(Velocity.X, Velocity.Z);

            if (currentVelocity.IsAnyFactorNanOrInfinity()) throw new Exception("currentVelocity is NaN");

            var delta = intentVelocity - currentVelocity;
            if (delta.IsAnyFactorNanOrInfinity()) throw new Exception("delta is NaN");

            var resistance = AirResistance;
            if (StandingPosition != null) resistance = StandingResistance;
            if (Double.IsNaN(resistance)) throw new Exception("resistance is NaN");

            var len = delta.Length();
            // Returning on a zero difference avoids normalising a zero vector.
            if (len == 0) return;

            if (Double.IsNaN(len)) throw new Exception("force is NaN");

            if (Double.IsNaN(Constants.StepUnit)) throw new Exception("Constants.StepUnit is NaN");

            var force = len;
            if (force > resistance) force = resistance;
            force /= Constants.StepUnit;

            var appliedForce = delta.Normalized() * force;
            if (appliedForce.IsAnyFactorNanOrInfinity()) throw new Exception("appliedForce is NaN");

            AddForce(new Vector3D(appliedForce.X, 0, appliedForce.Y));
        }

        /// <summary>
        /// Same steering as the 2D version but with vertical velocity included, and without the NaN
        /// checks.
        /// </summary>
        public void ApplyIntentVelocity3D(Vector3D intentVelocity)
        {
            var currentVelocity = this.Velocity;
            var delta = intentVelocity - currentVelocity;

            var resistance = AirResistance;
            if (StandingPosition != null) resistance = StandingResistance;

            var len = delta.Length();
            if (len == 0) return;

            var force = len;
            if (force > resistance) force = resistance;
            force /= Constants.StepUnit;

            var appliedForce = delta.Normalized() * force;

            AddForce(appliedForce);
        }

        /// <summary>
        /// The push direction is scaled by force and by the push length, capped at 1 and divided by
        /// StepUnit. Example: length 0.5 and force 10 add 5/StepUnit along the push.
        /// </summary>
        public void ApplyPush(Vector3D push, float force)
        {
            var pushStrength = push.Length();
            if (pushStrength > 1.0) pushStrength = 1.0;
            pushStrength /= Constants.StepUnit;

            var pushForce = push.Normalized() * force * pushStrength;
            AddForce(pushForce);
        }

        /// <summary>
        /// Configuration is written only after NeedsStorage, with Revision bumped so Restore knows
        /// to reload it. Moving state is written on every call for entities with physics. Entities
        /// without physics write their position only in the configuration pass.
        /// </summary>
        public void Store()
        {
            if (_needsStorage)
            {
                _needsStorage = false;
                Revision++;
                _storageBlobRevision.SetLong(Revision);

                if (HasPhysics)
                {
                    _storageBlob.SetBool("hasPhysics", true);
                    BoundingShape.SetBlob(_storageBlob.FetchBlob("boundingShape"));
                    RiserShape.SetBlob(_storageBlob.FetchBlob("riserShape"));
                    CollisionShape.SetBlob(_storageBlob.FetchBlob("collisionShape"));
                    _storageBlob.SetBool("forceNonDefaultCollisionBox", ForceNonDefaultCollisionBox);
                    _storageBlob.SetDouble("airResistance", AirResistance);
                    _storageBlob.SetDouble("standingResistance", StandingResistance);
                    _storageBlob.SetBool("avatarControl", AvatarControl);
                    _storageBlob.SetBool("suppressStuckDeflection", SuppressStuckDeflection);
                    _storageBlob.SetBool("improveStandingPosition", ImproveStandingPosition);
                    _storageBlob.SetBool("noClip", NoClip);
                }
                else
                {
                    _storageBlob.SetBool("hasPhysics", false);
                    _storageBlob.FetchBlob("position").SetVector3D(Position);
                }
            }

            if (HasPhysics)
            {
                _storageBlobPositionX.SetDouble(Position.X);
                _storageBlobPositionY.SetDouble(Position.Y);
                _storageBlobPositionZ.SetDouble(Position.Z);
                _storageBlobVelocityX.SetDouble(Velocity.X);
                _storageBlobVelocityY.SetDouble(Velocity.Y);
                _storageBlobVelocityZ.SetDouble(Velocity.Z);
                _storageBlobAccelerationX.SetDouble(_acceleration.X);
                _storageBlobAccelerationY.SetDouble(_acceleration.Y);
                _storageBlobAccelerationZ.SetDouble(_acceleration.Z);
                _storageBlobAccelerationPrevX.SetDouble(_accelerationPrev.X);
                _storageBlobAccelerationPrevY.SetDouble(_accelerationPrev.Y);
                _storageBlobAccelerationPrevZ.SetDouble(_accelerationPrev.Z);
                _storageBlobStanding.SetBool(StandingPosition != null);

                // When not standing the old standing coordinates stay in the blob; Restore ignores
                // them because it checks the standing flag first.
                if (StandingPosition != null)
                {
                    _storageBlobStandingPositionX.SetLong(StandingPosition.Value.X);
                    _storageBlobStandingPositionY.SetLong(StandingPosition.Value.Y);
                    _storageBlobStandingPositionZ.SetLong(StandingPosition.Value.Z);
                }
            }
        }

        /// <summary>
        /// Configuration is parsed only when the stored revision differs from the local one. Moving
        /// state is read on every call when HasPhysics is set.
        /// </summary>
        public void Restore(Blob blob)
        {
            var previousRevision = blob.GetLong("revision");
            if (Revision != previousRevision)
            {
                Revision = previousRevision;

                HasPhysics = blob.GetBool("hasPhysics");

                if (HasPhysics)
                {
                    BoundingShape = Shape.FromBlob(blob.FetchBlob("boundingShape"));
                    RiserShape = Shape.FromBlob(blob.FetchBlob("riserShape"));
                    CollisionShape = Shape.FromBlob(blob.FetchBlob("collisionShape"));
                    ForceNonDefaultCollisionBox = blob.GetBool("forceNonDefaultCollisionBox", false);
                    AirResistance = (float)blob.GetDouble("airResistance");
                    StandingResistance = (float)blob.GetDouble("standingResistance");
                    AvatarControl = blob.GetBool("avatarControl");
                    NoClip = blob.GetBool("noClip");
                    SuppressStuckDeflection = blob.GetBool("suppressStuckDeflection");
                    ImproveStandingPosition = blob.GetBool("improveStandingPosition", false);
                }
                else
                {
                    BoundingShape = Shape.MakeBox(Vector3D.Zero, Vector3D.Zero);
                    CollisionShape = Shape.MakeCylinder(Vector3D.Zero, 0, 0);
                    RiserShape = Shape.MakeCylinder(Vector3D.Zero, 0, 0);
                    AirResistance = 0;
                    StandingResistance = 0;
                    ImproveStandingPosition = false;
                    HasPhysics = false;
                    AvatarControl = false;
                    Position = blob.FetchBlob("position").GetVector3D();
                    PositionChunkKey = new ChunkKey(Position);
                }
            }

            if (HasPhysics)
            {
                Velocity = blob.FetchBlob("velocity").GetVector3D();
                _accelerationPrev = blob.FetchBlob("accelerationPrev").GetVector3D();
                _acceleration = blob.FetchBlob("acceleration").GetVector3D();
                if (blob.GetBool("standing")) StandingPosition = blob.FetchBlob("standingPosition").GetVector3I(); else StandingPosition = null;
                Position = blob.FetchBlob("position").GetVector3D();
                PositionChunkKey = new ChunkKey(Position);
            }

            // Forces the tag to differ from any idle snapshot until the next Update recomputes it.
            RegionChunkTag = -1;
        }

        /// <summary>
        /// The collision shape is relative to the entity, so it is translated to the current
        /// position before testing.
        /// </summary>
        public bool Collides(Shape shape)
        {
            return CollisionShape.Translate(Position).Collision(shape);
        }

        /// <summary>
        /// Returns Vector3D.Zero when the shapes do not touch.
        /// </summary>
        public Vector3D CollidesNormal(Shape shape)
        {
            var physicsShape = CollisionShape.Translate(Position);
            return physicsShape.Collision(shape) ? physicsShape.CollisionNormal(shape) : Vector3D.Zero;
        }

        /// <summary>
        /// Collapses every shape to zero size and clears physics settings; NeedsStorage makes the
        /// next Store rewrite the configuration in its physicsless form.
        /// </summary>
        public void MakePhysicsless()
        {
            BoundingShape = Shape.MakeBox(Vector3D.Zero, Vector3D.Zero);
            CollisionShape = Shape.MakeCylinder(Vector3D.Zero, 0, 0);
            RiserShape = Shape.MakeCylinder(Vector3D.Zero, 0, 0);
            ValidateBoundingShape();
            AirResistance = 0;
            StandingResistance = 0;
            HasPhysics = false;
            AvatarControl = false;
            ImproveStandingPosition = false;
            NeedsStorage();
        }

        /// <summary>
        /// Takes a fresh value from the shared counter, which Store then increments once more.
        /// </summary>
        public void NeedsStorage()
        {
            _needsStorage = true;
            Revision = Interlocked.Increment(ref _revisionSource);
        }

        /// <summary>
        /// Builds a box around the body, a sphere at the top whose centre sits one radius below
        /// -ShoulderHeight + BodyHeight, and a riser cylinder at -ShoulderHeight. Example: shoulder
        /// 1.5, height 1.8, radius 0.3 puts the sphere centre at y 0.
        /// </summary>
        public void SetFromBodyType(CharacterBodyType bodyType)
        {
            if (bodyType.BodyRadius * 2 > bodyType.BodyHeight) throw new Exception("Body collision is taller than the whole body");

            BoundingShape = Shape.MakeBox(
                new Vector3D(-bodyType.BodyRadius, -bodyType.ShoulderHeight, -bodyType.BodyRadius),
                new Vector3D(bodyType.BodyRadius * 2, bodyType.BodyHeight, bodyType.BodyRadius * 2)
            );

            CollisionShape = Shape.MakeSphere(
                new Vector3D(0, -bodyType.ShoulderHeight + bodyType.BodyHeight - bodyType.BodyRadius, 0),
                bodyType.BodyRadius
            );

            RiserShape = Shape.MakeCylinder(
                new Vector3D(0, -bodyType.ShoulderHeight, 0),
                bodyType.RiserRadius,
                bodyType.RiserHeight
            );

            ValidateBoundingShape();
        }

        public bool Teleport(Vector3D position)
        {
            // Positions with a squared length over 6.4E+11 are refused and false is returned, with
            // no state changed.
            if (position.LengthSquared() > 6.4E+11) return false;

            Position = position;
            PositionChunkKey = new ChunkKey(Position);
            Velocity = Vector3D.Zero;
            NeedsStorage();
            Idle = false;
            StandingPosition = null;
            // Also clears standing and wakes the entity, so the next collision step treats the
            // body as freshly placed.
            _forceRise = true;
            return true;
        }

        /// <summary>
        /// Unlike Teleport, keeps the given velocity, has no range check, and leaves _forceRise
        /// alone.
        /// </summary>
        public void Construct(Vector3D position, Vector3D velocity)
        {
            Position = position;
            PositionChunkKey = new ChunkKey(Position);
            Velocity = velocity;
            NeedsStorage();
            Idle = false;
            StandingPosition = null;
        }

        /// <summary>
        /// Does not wake the entity or mark storage. An idle entity wakes on the next step because
        /// its position no longer matches the idle snapshot.
        /// </summary>
        public void ForcedPosition(Vector3D position)
        {
            Position = position;
            PositionChunkKey = new ChunkKey(Position);
            Velocity = Vector3D.Zero;
        }

        /// <summary>
        /// Writes the keys ApplyAvatarPhysics reads, including the revision it compares against.
        /// </summary>
        public void StoreAvatarPhysics(Blob blob)
        {
            blob.FetchBlob("velocity").SetVector3D(Velocity);
            blob.SetBool("standing", StandingPosition != null);
            if (StandingPosition != null) blob.FetchBlob("standingPosition").SetVector3I(StandingPosition.Value);
            blob.FetchBlob("position").SetVector3D(Position);
            blob.SetLong("revision", Revision);
            blob.SetTimestep("timestep", LatestUpdateTimestep);
        }

        public void ApplyAvatarPhysics(Blob blob)
        {
            // A snapshot with an older revision than the local one is ignored; an equal revision
            // is applied.
            if (Revision > blob.GetLong("revision")) return;

            Velocity = blob.FetchBlob("velocity").GetVector3D();
            if (blob.GetBool("standing")) StandingPosition = blob.FetchBlob("standingPosition").GetVector3I(); else StandingPosition = null;
            Position = blob.FetchBlob("position").GetVector3D();
            PositionChunkKey = new ChunkKey(Position);
            LatestUpdateTimestep = blob.GetTimestep("timestep");
        }

        /// <summary>
        /// Uses the higher of the collision and riser tops, relative to Position.
        /// </summary>
        public Vector3D TopPosition()
        {
            return Position + new Vector3D(0, Math.Max(CollisionShape.TopOffset().Y, RiserShape.TopOffset().Y), 0);
        }

        public Vector3D BottomPosition()
        {
            return Position + new Vector3D(0, Math.Min(CollisionShape.BottomOffset().Y, RiserShape.BottomOffset().Y), 0);
        }

        public Vector3D NearestCollisionPointTo(Vector3D position)
        {
            return CollisionShape.Translate(Position).NearestPointTo(position);
        }

        /// <summary>
        /// Marks storage only on an actual change, so repeated calls do not bump the revision.
        /// </summary>
        public void SetNoClip(bool noclipMode)
        {
            if (NoClip == noclipMode) return;
            NoClip = noclipMode;
            NeedsStorage();
        }

        /// <summary>
        /// Sets the flag that Store saves, installs the given shapes and validates them, then wakes
        /// the entity and clears its velocity and standing state.
        /// </summary>
        public void SetNonDefaultBoundingBox(
            Shape boundingShape,
            Shape collisonShape,
            Shape riserShape)
        {
            ForceNonDefaultCollisionBox = true;

            BoundingShape = boundingShape;
            CollisionShape = collisonShape;
            RiserShape = riserShape;
            ValidateBoundingShape();

            PositionChunkKey = new ChunkKey(Position);
            Velocity = Vector3D.Zero;
            NeedsStorage();
            Idle = false;
            StandingPosition = null;
        }

        /// <summary>
        /// Unlike SetFromBodyType, the collision shape here is the same box as the bounding shape
        /// rather than a sphere, and no height check is done.
        /// </summary>
        public void ResetVillagerBoundingBox(CharacterBodyType bodyType)
        {
            ForceNonDefaultCollisionBox = false;

            BoundingShape = Shape.MakeBox(
                new Vector3D(-bodyType.BodyRadius, -bodyType.ShoulderHeight, -bodyType.BodyRadius),
                new Vector3D(bodyType.BodyRadius * 2, bodyType.BodyHeight, bodyType.BodyRadius * 2)
            );

            CollisionShape = Shape.MakeBox(
                new Vector3D(-bodyType.BodyRadius, -bodyType.ShoulderHeight, -bodyType.BodyRadius),
                new Vector3D(bodyType.BodyRadius * 2, bodyType.BodyHeight, bodyType.BodyRadius * 2)
            );

            RiserShape = Shape.MakeCylinder(
                new Vector3D(0, -bodyType.ShoulderHeight, 0),
                bodyType.RiserRadius,
                bodyType.RiserHeight
            );

            ValidateBoundingShape();

            PositionChunkKey = new ChunkKey(Position);
            Velocity = Vector3D.Zero;
            NeedsStorage();
            Idle = false;
            StandingPosition = null;
        }
    }
}
