/*
 * Moves a villager toward a target by requesting a grid path, stepping the pathfinder coroutine
 * across ticks, and steering the villager along the resulting 3D points. Callers start a walk with
 * WalkPath, drive the pathfinder through UpdatePathing and advance movement through Update each
 * tick; pause, resume and stop only flip the state flags that Update reads. Update also acts as a
 * watchdog. If the villager barely moves for a while it repaths, and after a longer stall it
 * teleports ahead along the path. On arrival the villager checks in at the target waypoint.
 */
using System;
using System.Collections.Generic;
using Plukit.Base;
using Dornenor.Behavior.Entities;
using Dornenor.Behavior.Scripts;
using Dornenor.Collections;
using Dornenor.Core;
using Dornenor.Logic;

namespace Dornenor.Behavior
{
    internal class VillagerWalking
    {
        /// <summary>
        /// Tuning values. Distances are world units compared in the XZ plane unless named Y, and
        /// durations are added to a Timestep to form deadlines.
        /// </summary>
        public double StuckDistance = 0.1;
        public double TeleportSuppressionDistance = 2.0f;
        public double MinimumNpcTeleportDistance = 2.0f;
        public long LowQualityRepathCooldownDuration = 3000000L;
        public long StuckRepathDuration = 3000000L;
        public long StuckTeleportDuration = 5000000L;
        public long RefreshDuration = 15000000L;

        public double ArrivalDistance = 0.8;
        public double LookDistance = 2.5f;
        public double YArrivalDistance = 2.0f;
        public double LengthEpsilon = 0.01;
        public double RejumpSuppressionArea = 1.0f;

        /// <summary>
        /// 2d dykstra grid path toward the <see cref="PathWalkTarget">chosen target</see>.
        /// Pushed into the waypoint manager's TryFindPath as argument and reused to
        /// avoid extra allocations.
        /// </summary>
        private readonly Lyst<Pair<DykstraGridPosition, bool>> _gridPathResult = new Lyst<Pair<DykstraGridPosition, bool>>(64);

        /// <summary>
        /// 3d path result through <see cref="DykstraGrid"/>.
        /// </summary>
        private readonly List<Pair<Vector3D, bool>> _path = new List<Pair<Vector3D, bool>>();

        private readonly Villager _villager;
        private bool _walking;
        private bool _pausedWalking;
        private bool _requestedPath;
        private PathWalkTarget _target;
        private Waypoint _targetWaypoint;
        private Vector3D _targetPosition;
        private WalkParameters _walkParameters;

        private Waypoint _currentAtWaypoint;
        private Vector3D _lastPosition;
        private Timestep _stuckRepathTimeout;
        private Timestep _stuckTeleportTimeout;
        private Timestep _refreshTimeout;
        /// <summary>
        /// Set from WalkParameters.Unimportant when a path completes; while set, a refresh or stuck
        /// timeout ends the walk through Arrived instead of repathing or teleporting.
        /// </summary>
        private bool _unimportPathBreakFlag;
        /// <summary>
        /// Non-null only while a path search is in flight; Update will not start another search
        /// until it is completed and cleared.
        /// </summary>
        private System.Collections.Generic.IEnumerator<Timestep> _pathFinderCoroutine;
        /// <summary>
        /// Set when a new path lands in _path and cleared by the next walking Update, which then
        /// marks the villager as given a path.
        /// </summary>
        private bool _pathReady;
        private bool _villagerHasBeenGivenPath;
        /// <summary>
        /// Index of the next point in _path the villager is heading for; it can equal _path.Count
        /// after an unstick teleport, and FindTarget then steers straight at the target.
        /// </summary>
        private int _pathStep;
        private Vector3D _intendedWalkTarget;
        private Timestep _lowQualityRepathCooldownTimeout;
        private bool _resetStuck;
        private Vector3D _lastTeleportSuppressionPosition;
        private Vector3D _previousStuckTeleportTarget;

        public VillagerWalking(Villager villager)
        {
            _villager = villager;
        }

        private void HintPath(PathWalkTarget target, Waypoint targetWaypoint)
        {
            // A path is requested only if the target position or waypoint instance changed, or if
            // no finished path is pending; otherwise the current path is kept.
            bool hintRewrite = target.Position != _target.Position || !ReferenceEquals(targetWaypoint, _targetWaypoint);
            if (hintRewrite || !_pathReady)
            {
                _target = target;
                _targetPosition = _villager.PathWalkTargetToPosition(_target);
                _targetWaypoint = targetWaypoint;
                _requestedPath = true;
            }
        }

        private void StartFollowing()
        {
            _pausedWalking = false;
            _walking = true;
            _unimportPathBreakFlag = false;
            // Clearing this makes FindTarget steer straight at the target until the next path
            // search completes.
            _villagerHasBeenGivenPath = false;
        }

        public void WalkPath(PathWalkTarget target, Waypoint targetWaypoint, WalkParameters walkParameters, double pathLimit)
        {
            _walkParameters = walkParameters;
            // Makes the next Update restart both stuck timers, so time spent before this walk does
            // not count as being stuck.
            _resetStuck = true;
            HintPath(target, targetWaypoint);
            StartFollowing();
        }

        public bool IsFollowingPath()
        {
            return _walking || _pausedWalking;
        }

        /// <summary>
        /// Calling this while already paused throws, and ResumeFollowingPath throws unless paused,
        /// so the two calls must alternate.
        /// </summary>
        public void PauseFollowingPath()
        {
            if (_pausedWalking)
            {
                throw new Exception();
            }

            _villager.Stop();
            // Same target and waypoint, so this requests a path only when no finished path is
            // pending.
            HintPath(_target, _targetWaypoint);

            _walking = false;
            _pausedWalking = true;
            return;
        }

        public void ResumeFollowingPath()
        {
            if (!_pausedWalking)
            {
                throw new Exception();
            }

            _pausedWalking = false;
            _walking = true;
        }

        public void StopFollowingPath()
        {
            _unimportPathBreakFlag = false;
            _villagerHasBeenGivenPath = false;
            _walking = false;
            _pathReady = false;
            _pausedWalking = false;
            _requestedPath = false;
            _villager.Stop();
        }

        /// <summary>
        /// Each value the pathfinder yields is the step at which it wants to run again; it is
        /// advanced until it yields a later step or ends, and its result is then copied in by
        /// CompletePathFinderCoroutine.
        /// </summary>
        public void UpdatePathing(Timestep step)
        {
            if (_pathFinderCoroutine != null)
            {
                while (_pathFinderCoroutine.Current <= step)
                {
                    if (!_pathFinderCoroutine.MoveNext())
                    {
                        CompletePathFinderCoroutine(step);
                        break;
                    }
                }
            }
        }

        public void Update(IDirectorUniverseFacade universe, Timestep step)
        {
            // While paused no movement happens, and the stuck timers are restarted on the next
            // unpaused tick so the pause is not taken for a stall.
            if (universe.IsGamePaused())
            {
                _resetStuck = true;
                return;
            }

            var location = _villager.EntityLogic.Position();

            if (_requestedPath && _pathFinderCoroutine == null)
            {
                // Before the first path of a walk arrives, the villager turns toward the target
                // and plays a head-scratch script while the search runs.
                if (!_villagerHasBeenGivenPath && _walking)
                {
                    _villager.LookAt(EntityId.NullEntityId);
                    _villager.SmoothSetHeading(Heading.FromVector(_targetPosition - _villager.MouthLocation()));
                    _villager.StartScript(DelayedScratchHeadScript.Instance);
                }

                // Cleared before the search so that a timeout setting it again later queues a
                // fresh search.
                _requestedPath = false;

                if (_villager.Village.WaypointManager.TryFindPath(_villager, _target, _gridPathResult, out IEnumerable<Timestep> pathFinder))
                {
                    _pathFinderCoroutine = pathFinder.GetEnumerator();
                    if (!_pathFinderCoroutine.MoveNext())
                    {
                        CompletePathFinderCoroutine(step);
                    }
                }
                else
                {
                    // When no search can be started, the villager is placed at the target position
                    // directly; _lastPosition is moved too so the jump does not count as progress
                    // or a stall.
                    var targetPosition = _target.Position.ToVector3D();
                    Logger.LogException(new Exception("Villager " + _villager.GetCode() + 
                                                      " is trying to path too far away ( " + location + " to " +
                                                      targetPosition + "). Teleporting instead."));
                    _pathReady = false;
                    _lastPosition = location;
                    _villager.Physics().Teleport(targetPosition);
                }
            }

            if (!_walking) _resetStuck = true;

            // The repath timer restarts whenever the villager has moved more than StuckDistance in
            // XZ since the last sample; with 0.1, creeping less than that for StuckRepathDuration
            // triggers a repath.
            if (_resetStuck || (_lastPosition - location).XZ().Length() > StuckDistance)
            {
                _lastPosition = location;
                _stuckRepathTimeout = step + StuckRepathDuration;
            }

            // The teleport timer uses a wider radius and also forgets the previous teleport
            // target, so the first unstick teleport after real movement is not held back by the
            // distance check against it.
            if (_resetStuck ||
                (_lastTeleportSuppressionPosition - location).XZ().Length() > TeleportSuppressionDistance)
            {
                _lastTeleportSuppressionPosition = location;
                _stuckTeleportTimeout = step + StuckTeleportDuration;
                _previousStuckTeleportTarget = new Vector3D(double.MaxValue);
            }

            _resetStuck = false;

            if (_walking)
            {
                // The target waypoint is reserved on every walking tick.
                _targetWaypoint?.Reserve(_villager);

                var targetDelta = _targetPosition - location;
                if (targetDelta.XZ().Length() <= ArrivalDistance &&
                    Math.Abs(targetDelta.Y) <= YArrivalDistance)
                {
                    // Arrival needs both XZ distance within ArrivalDistance and height within
                    // YArrivalDistance. Arrived stops following, and the rest of this tick is
                    // skipped.
                    Arrived();
                    return;
                }

                if (_pathReady)
                {
                    _pathReady = false;
                    _villagerHasBeenGivenPath = true;
                }

                FindTarget(
                    _villager.EntityLogic,
                    out var walkTarget,
                    out var lookTarget,
                    out var tailSmoothing,
                    out var lowQualityPath);

                // On a path with low-quality points, or with no path yet, the tail smoothing
                // handed to WalkTo is cut to a tenth.
                if (lowQualityPath)
                {
                    tailSmoothing *= 0.1;
                }

                _villager.WalkTo(walkTarget, lookTarget, tailSmoothing, _walkParameters);
                _intendedWalkTarget = walkTarget;

                // Every RefreshDuration the path is re-searched, so changes in the world are
                // picked up during a long walk.
                if (_walking && _refreshTimeout <= step)
                {
                    _refreshTimeout = step + RefreshDuration;
                    if (_walkParameters.Unimportant && _unimportPathBreakFlag)
                    {
                        Arrived();
                    }
                    else
                    {
                        _requestedPath = true;
                    }
                }

                // A low-quality path is re-searched at most once per
                // LowQualityRepathCooldownDuration.
                if (lowQualityPath && _lowQualityRepathCooldownTimeout <= step)
                {
                    _requestedPath = true;
                    _lowQualityRepathCooldownTimeout = step + LowQualityRepathCooldownDuration;
                }

                if (_stuckRepathTimeout <= step)
                {
                    _stuckRepathTimeout = step + StuckRepathDuration;

                    if (_walkParameters.Unimportant && _unimportPathBreakFlag)
                    {
                        Arrived();
                    }
                    else
                    {
                        _requestedPath = true;
                    }
                }

                if (_stuckTeleportTimeout <= step)
                {
                    _stuckTeleportTimeout = step + StuckTeleportDuration;

                    if (_walkParameters.Unimportant && _unimportPathBreakFlag)
                    {
                        Arrived();
                    }
                    else
                    {
                        // An unstick teleport that would raise the villager more than
                        // Constants.VillagerMaxTeleportHeight ends the walk instead of
                        // teleporting.
                        FindUnstackTeleportTarget(location, out var teleportTarget);
                            
                        if ((teleportTarget - location).Y > Constants.VillagerMaxTeleportHeight)
                        {
                            Arrived();
                        }
                        else
                        {
                            _villager.Teleport(teleportTarget);
                            _requestedPath = true;
                            // After a teleport the repath timer restarts so the new search has
                            // time to finish before the villager is judged stuck again.
                            _stuckRepathTimeout = step + StuckRepathDuration;
                        }
                    }
                }
            }
            else
            {
                _villager.StopWalking();
            }
        }

        /// <summary>
        /// Finds the point 'ahead' units along the path from the villager's projection onto the
        /// current segment, without changing _pathStep; it requires _pathStep &lt; _path.Count. The
        /// offset from the villager to that projection is subtracted first. For example, with the
        /// villager on the segment, 1.0 left on it and ahead 1.5, the loop moves to the next
        /// segment with 0.5 remaining. Past the last point it returns that point. Any low-quality
        /// point touched sets lowQualityPath.
        /// </summary>
        private void SpotAlongPath(VillagerEntityLogic logic, double ahead, out Vector3D pos, ref bool lowQualityPath)
        {
            var at = logic.Position();
            var pathStep = _pathStep;

            // For the first point the segment starts at the villager itself, so the projection
            // below is the villager's own position.
            var a = _pathStep == 0 ? at : _path[pathStep - 1].A;
            var b = _path[pathStep].A;

            if (pathStep > 0)
            {
                lowQualityPath |= _path[pathStep - 1].B;
            }

            lowQualityPath |= _path[pathStep].B;

            var ray = RayD.FromLineSegment(a, b);
            double length = (b - a).Length();
            double f = ray.NearestPointDistanceOnLine(at, 0.0f, length);
            a = ray.Position + ray.Direction * f;
            length -= f;

            ahead -= (a - at).Length();

            if (ahead < 0.0f) ahead = 0.0f;

            while (true)
            {
                if (length >= ahead)
                {
                    pos = a + (b - a).Normalized() * ahead;
                    break;
                }

                if (pathStep >= _path.Count - 1)
                {
                    pos = b;
                    break;
                }

                ahead -= length;
                pathStep++;

                a = _path[pathStep - 1].A;
                b = _path[pathStep].A;
                lowQualityPath |= _path[pathStep].B;

                length = (b - a).Length();
            }
        }

        private void FindTarget(VillagerEntityLogic logic, out Vector3D walkTarget, out Vector3D lookTarget,
            out double tailSmoothing, out bool lowQualityPath)
        {
            // Without a path, the villager walks and looks straight at the target with a fixed
            // smoothing of 0.5, and the walk counts as low quality.
            if (!_villagerHasBeenGivenPath || !(_pathStep < _path.Count))
            {
                walkTarget = _targetPosition;
                lookTarget = walkTarget;
                tailSmoothing = 0.5f;
                lowQualityPath = true;
            }
            else
            {
                lowQualityPath = false;

                var point = _path[_pathStep].A;

                var at = logic.Position();
                var validTargetDelta = point - at;
                lowQualityPath |= _path[_pathStep].B;
                // Skips points already within the arrival box, but never past the last point, so
                // _pathStep stays a valid index.
                while (validTargetDelta.XZ().Length() <= ArrivalDistance &&
                       Math.Abs(validTargetDelta.Y) <= YArrivalDistance)
                {
                    if (_pathStep >= _path.Count - 1)
                    {
                        break;
                    }

                    _pathStep++;
                    point = _path[_pathStep].A;
                    lowQualityPath |= _path[_pathStep].B;
                    validTargetDelta = point - at;
                }

                // The walk target averages the spots 0.5 and 1.5 ahead, and the look target
                // averages 2.5 and 3.0 ahead. Only the walk spots affect the low-quality result.
                SpotAlongPath(logic, 0.5f, out var walkWaypointA, ref lowQualityPath);
                SpotAlongPath(logic, 1.5f, out var walkWaypointB, ref lowQualityPath);
                walkTarget = (walkWaypointA + walkWaypointB) * 0.5f;

                var lookLowQualityPath = false;
                SpotAlongPath(logic, 2.5f, out var lookWaypointA, ref lookLowQualityPath);
                SpotAlongPath(logic, 3.0f, out var lookWaypointB, ref lookLowQualityPath);
                lookTarget = (lookWaypointA + lookWaypointB) * 0.5f;

                if (_pathStep < _path.Count - 1)
                {
                    tailSmoothing = 1.0f;
                }
                else
                {
                    var remainingDelta = _path[_path.Count - 1].A - at;
                    if (Math.Abs(remainingDelta.Y) > YArrivalDistance)
                    {
                        tailSmoothing = 1.0f;
                    }
                    else
                    {
                        // Near the end, smoothing scales with the remaining XZ distance: 0.4 left
                        // with ArrivalDistance 0.8 gives 0.5, reaching 1.0 at 0.8 or more.
                        tailSmoothing = Math.Min(1.0f, remainingDelta.XZ().Length() / ArrivalDistance);
                    }
                }
            }
        }

        /// <summary>
        /// Starts at _pathStep and picks the first point, before the last, that is not low quality
        /// and lies more than MinimumNpcTeleportDistance from both the villager and the previous
        /// teleport target. If there is none it picks the last point. _pathStep is then moved past
        /// the chosen point, so the next teleport picks a point further on.
        /// </summary>
        private void FindUnstackTeleportTarget(Vector3D currentPosition, out Vector3D teleportTarget)
        {
            if (!_villagerHasBeenGivenPath || !(_pathStep < _path.Count))
            {
                teleportTarget = _targetPosition;
            }
            else
            {
                while (_pathStep < _path.Count - 1)
                {
                    if (!_path[_pathStep].B)
                    {
                        teleportTarget = _path[_pathStep].A;

                        if ((teleportTarget - currentPosition).Length() > MinimumNpcTeleportDistance &&
                            (teleportTarget - _previousStuckTeleportTarget).Length() > MinimumNpcTeleportDistance)
                        {
                            break;
                        }
                    }

                    _pathStep++;
                }

                teleportTarget = _path[_pathStep].A;

                _previousStuckTeleportTarget = teleportTarget;
                _pathStep++;
            }
        }

        private void CompletePathFinderCoroutine(Timestep step)
        {
            // The finished search's grid points are copied into _path as entity positions and the
            // grid buffer is cleared for the next search.
            _pathFinderCoroutine.Dispose();
            _pathFinderCoroutine = null;

            if (_currentAtWaypoint != null)
            {
                _currentAtWaypoint.CheckOut(_villager);
                _currentAtWaypoint = null;
            }

            _path.Clear();
            foreach (var point in _gridPathResult)
            {
                _path.Add(
                    new Pair<Vector3D, bool>(
                        DykstraGrid.GridPositionToEntityPosition(
                            _villager,
                            point.A), point.B));
            }

            _gridPathResult.Clear();

            _pathStep = 0;
            _refreshTimeout = step + RefreshDuration;
            // Armed only here, so an unimportant walk gives up at its next timeout only once it
            // has received a path.
            _unimportPathBreakFlag = _walkParameters.Unimportant;
            _pathReady = true;
            _lastPosition = _villager.EntityLogic.Position();
            ClipHeadFromPath();

            if (_path.Count > 0)
            {
                // The arrival check then uses the path's real end point rather than the requested
                // position.
                _targetPosition = _path.Last().A;
            }
        }

        /// <summary>
        /// Finds the closest segment to the villager within the leading run of points that are not
        /// low quality. If it lies within 2 units, every point before that segment's end is
        /// dropped; with five points and the nearest segment between points 1 and 2, points 0 and 1
        /// are removed. Then, if the first segment has no low-quality end and the villager's
        /// projection onto it is closer than its start, the start point is replaced by that
        /// projection.
        /// </summary>
        private void ClipHeadFromPath()
        {
            var at = _villager.EntityLogic.Position();
            double bestDistance = Double.MaxValue;
            int bestClip = -1;
            for (int i = 1; i < _path.Count; i++)
            {
                // Clipping stops at the first low-quality point, so such points are never removed.
                if (_path[i - 1].B || _path[i].B)
                {
                    break;
                }

                var original = _path[i - 1].A;
                var next = _path[i].A;
                var onPath = RayD.FromLineSegment(original, next);
                double distanceSqr = (onPath.NearestPointOnLine(at, 0.0f, (next - original).Length()) - at).LengthSquared();
                if (distanceSqr < bestDistance)
                {
                    bestDistance = distanceSqr;
                    bestClip = i;
                }
            }

            if (bestDistance < 2.0 * 2.0 && bestClip > 0)
            {
                _path.RemoveRange(0, bestClip);
            }

            if (_path.Count > 1)
            {
                if(!_path[0].B && !_path[1].B)
                {
                    var original = _path[0].A;
                    var next = _path[1].A;
                    var onPath = RayD.FromLineSegment(original, next);
                    var loc = onPath.NearestPointOnLine(at, 0.0f, (next - original).Length());
                    double projectedDistanceSqr = (loc - at).LengthSquared();
                    double distanceSqr = (original - at).LengthSquared();
                    if (projectedDistanceSqr < distanceSqr)
                    {
                        _path[0] = new Pair<Vector3D, bool>(loc, false);
                    }
                }
            }
        }

        private void Arrived()
        {
            // Waypoint check-in happens only for walks that had a target waypoint; the walk is
            // stopped in every case.
            if (_targetWaypoint != null)
            {
                _currentAtWaypoint?.CheckOut(_villager);
                _currentAtWaypoint = _targetWaypoint;
                _currentAtWaypoint.CheckIn(_villager);
            }

            StopFollowingPath();
        }

        /// <summary>
        /// When not following a path, the villager's own mouth location is returned, so callers
        /// always get a position.
        /// </summary>
        public Plukit.Base.Vector3D NextPathTarget()
        {
            return !IsFollowingPath()
                ? _villager.MouthLocation()
                : _intendedWalkTarget;
        }

        public Plukit.Base.Vector3D PathEndTarget()
        {
            return !IsFollowingPath()
                ? _villager.MouthLocation()
                : _targetPosition;
        }
    }
}
