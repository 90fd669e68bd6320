/*
 * Turns a player's position into a set of chunk keys around them and hands that set to the chunk
 * entities manager for activation. UpdatePlayerPosition rebuilds the set only after the player has
 * moved far enough, but activates the current set on every call. Two sets are kept and swapped, so
 * a rebuild fills one while the other still holds the last result.
 */
using Plukit.Base;
using Dornenor.Collections;
using Dornenor.Core;
using Dornenor.Logic;
using Dornenor.Server;
using Dornenor.Tiles;
using Dornenor.Trace;

namespace Dornenor.EntityStorage
{
    public class ActiveChunkTracker : System.IDisposable
    {
        private readonly ServerWorldManager _worldManager;
        private EntityUniverseFacade _universeFacade;
        private ChunkKeySet _activeRadius;
        private ChunkKeySet _activeTemp;
        /// <summary>
        /// Taken from the first call with a non-null id and kept; later ids are ignored. The facade
        /// is captured the same way on the first call that reaches it.
        /// </summary>
        private EntityId _connectionId = EntityId.NullEntityId;
        /// <summary>
        /// Tile position at the last rebuild; it starts far from real positions and changes only
        /// when the set is rebuilt.
        /// </summary>
        private Vector3I _prevPos = new Vector3I(1000000000);

        public ActiveChunkTracker(ServerWorldManager worldManager)
        {
            _activeRadius = new ChunkKeySet();
            _activeTemp = new ChunkKeySet();
            _worldManager = worldManager;
        }

        public void Dispose()
        {
            _activeRadius.Clear();
        }

        public void UpdatePlayerPosition(Vector3D playerPos, EntityUniverseFacade facade, EntityId connectionId)
        {
            UpdatePlayerPositionInner(playerPos, facade, connectionId);
            // Runs on every call, even when the inner step returned early, so the last built set
            // is activated again.
            _worldManager.ChunkEntitiesManager.ActivateChunks(_activeRadius, _universeFacade);
        }

        private void UpdatePlayerPositionInner(Vector3D playerPos, EntityUniverseFacade facade, EntityId connectionId)
        {
            if (connectionId.IsNull())
            {
                return;
            }
            if (_connectionId.IsNull())
            {
                _connectionId = connectionId;
            }
            if (_universeFacade == null)
            {
                _universeFacade = facade;
            }
            var tileChunk = Vector3I.QhFloor(playerPos);
            var distance = (tileChunk - _prevPos).LengthSquared();
            // A squared distance under 64 means the player is less than 8 tiles from the last
            // rebuild point, so the old set stays.
            if (distance < 64)
            {
                return;
            }

            using (new TraceScope(TraceKeys.ActiveChunkTracker_UpdatePlayerPosition))
            {
                _prevPos = tileChunk;
                // The loops span the deactivate radii but keep only offsets inside the active
                // radii; each offset is one chunk, 8 tiles apart.
                for (var dy = -Constants.DeactivateChunkVerticalRadius; dy <= Constants.DeactivateChunkVerticalRadius; ++dy)
                {
                    for (var dx = -Constants.DeactivateChunkHorizontalRadius; dx <= Constants.DeactivateChunkHorizontalRadius; ++dx)
                    {
                        for (var dz = -Constants.DeactivateChunkHorizontalRadius; dz <= Constants.DeactivateChunkHorizontalRadius; ++dz)
                        {
                            if (dy <= Constants.ActiveChunkVerticalRadius && dy >= -Constants.ActiveChunkVerticalRadius &&
                                dx <= Constants.ActiveChunkHorizontalRadius && dx >= -Constants.ActiveChunkHorizontalRadius &&
                                dz <= Constants.ActiveChunkHorizontalRadius && dz >= -Constants.ActiveChunkHorizontalRadius)
                            {
                                var vdx = (float)dx / Constants.ActiveChunkHorizontalRadius;
                                var vdy = (float)dy / Constants.ActiveChunkVerticalRadius;
                                var vdz = (float)dz / Constants.ActiveChunkHorizontalRadius;
                                // Normalised ellipsoid test. With a horizontal radius of 4 and a
                                // vertical radius of 2, offset (4,0,0) gives 1.0 and is kept,
                                // while (3,0,3) gives about 1.06 and is dropped.
                                var activeRad = System.Math.Sqrt(vdx*vdx + vdy*vdy + vdz*vdz);
                                if (activeRad <= 1.0)
                                {
                                    _activeTemp.Add(new ChunkKey(dx * 8 + tileChunk.X, dy * 8 + tileChunk.Y, dz * 8 + tileChunk.Z));
                                }
                            }
                        }
                    }
                }

                // The swap makes the new set active and clears the old one for the next rebuild
                // without allocating.
                var temp = _activeRadius;
                _activeRadius = _activeTemp;
                _activeTemp = temp;
                _activeTemp.Clear();
            }
        }
    }
}
