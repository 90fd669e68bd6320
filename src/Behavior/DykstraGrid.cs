using System;
using System.Collections.Generic;
using Plukit.Base;
using Dornenor.Collections;
using Dornenor.Items;
using Dornenor.Logic;
using Dornenor.Tiles;

namespace Dornenor.Behavior
{
    /// <summary>
    /// A local walking grid around a center cell. The tiles of a box holding the center and the
    /// target, plus a margin, are fetched (Fetch in one read, or FetchHurried chunk by chunk),
    /// then Process runs Dijkstra outward from the center over the cells a villager can stand in:
    /// a 2x2 column three tiles high, clear, with floor under it. PathCost then gives the cost of
    /// reaching a cell from the center and WalkToCenter writes the cells walked back to it.
    /// Costs of Unreachable (or anything from 99999 up) mean the cell cannot be reached.
    /// </summary>
    public sealed class DykstraGrid : IDisposable
    {
        public const int Unreachable = 999999;

        private const int HorizontalMargin = 16;
        private const int VerticalMargin = 12;
        private const int MaxHorizontalReach = 40;
        private const int MaxVerticalReach = 16;
        private const int ChunkSize = 8;

        private const int StraightCost = 10;
        private const int DiagonalCost = 14;
        private const int ClimbCost = 6;

        /// <summary>Footprint of a villager in tiles: 2 across, 3 high.</summary>
        private const int Footprint = 2;
        private const int Clearance = 3;

        public readonly DykstraGridPosition _center;

        private readonly Vector3I _min;
        private readonly Vector3I _size;
        private readonly Vector3I _tileOrigin;
        private readonly Vector3I _tileSize;

        private Tile[] _tiles;
        private bool[] _tileLoaded;
        private int[] _cost;
        private int[] _parent;
        private bool _fetched;
        private List<KeyValuePair<Vector3I, Vector3I>> _hurriedRegions;
        private Tile[] _hurriedBuffer;

        public DykstraGrid(DykstraGridPosition center, DykstraGridPosition target)
        {
            _center = center;
            var c = center.ToVector3I();
            var t = target.ToVector3I();

            // The box holds both cells plus a margin, but never reaches further from the center
            // than the limits, so a far target simply lies outside the grid.
            var reach = new Vector3I(MaxHorizontalReach, MaxVerticalReach, MaxHorizontalReach);
            var margin = new Vector3I(HorizontalMargin, VerticalMargin, HorizontalMargin);
            var min = Vector3I.Max(Vector3I.Min(c, t) - margin, c - reach);
            var max = Vector3I.Min(Vector3I.Max(c, t) + margin, c + reach);

            _min = min;
            _size = max - min + new Vector3I(1, 1, 1);

            // One layer of floor below the cells, and room above them for the column and for
            // one more tile of head room when climbing.
            _tileOrigin = _min + new Vector3I(0, -1, 0);
            _tileSize = _size + new Vector3I(Footprint - 1, Clearance + 1, Footprint - 1);

            var tileCount = _tileSize.X * _tileSize.Y * _tileSize.Z;
            _tiles = new Tile[tileCount];
            _tileLoaded = new bool[tileCount];
        }

        public bool Contains(DykstraGridPosition position)
        {
            return position.X >= _min.X && position.Y >= _min.Y && position.Z >= _min.Z &&
                   position.X < _min.X + _size.X && position.Y < _min.Y + _size.Y && position.Z < _min.Z + _size.Z;
        }

        /// <summary>
        /// Inside the grid and reached by Process, so WalkToCenter from there stays on the grid.
        /// </summary>
        public bool ContainsCheaply(DykstraGridPosition position)
        {
            return Contains(position) && PathCost(position) < Unreachable;
        }

        public int PathCost(DykstraGridPosition position)
        {
            if (_cost == null || !Contains(position)) return Unreachable;
            return _cost[CellIndex(position.X - _min.X, position.Y - _min.Y, position.Z - _min.Z)];
        }

        /// <summary>
        /// Reads the whole tile box at once; false while some of its chunks are not loaded yet.
        /// </summary>
        public bool Fetch(IDirectorUniverseFacade facade)
        {
            if (_fetched) return true;
            if (!facade.ReadTileRegion(_tileOrigin, _tileSize, _tiles, TileAccessFlags.None, ChunkFetchKind.PathFinder, EntityId.NullEntityId)) return false;
            for (var i = 0; i < _tileLoaded.Length; i++) _tileLoaded[i] = true;
            _fetched = true;
            return true;
        }

        /// <summary>
        /// Reads the whole tile box, waiting for its chunks to load (debug commands).
        /// </summary>
        public void FetchBlocking(EntityUniverseFacade facade)
        {
            if (_fetched) return;
            if (!facade.ReadTileRegion(_tileOrigin, _tileSize, _tiles, TileAccessFlags.SynchronousWait, ChunkFetchKind.Synchronous, EntityId.NullEntityId)) return;
            for (var i = 0; i < _tileLoaded.Length; i++) _tileLoaded[i] = true;
            _fetched = true;
        }

        /// <summary>
        /// Splits the tile box along chunk borders, so FetchHurried can keep what loads and
        /// retry only the rest.
        /// </summary>
        public void PrepareFetchHurried()
        {
            _hurriedRegions = new List<KeyValuePair<Vector3I, Vector3I>>();
            var end = _tileOrigin + _tileSize;
            for (var y = FloorToChunk(_tileOrigin.Y); y < end.Y; y += ChunkSize)
            {
                for (var z = FloorToChunk(_tileOrigin.Z); z < end.Z; z += ChunkSize)
                {
                    for (var x = FloorToChunk(_tileOrigin.X); x < end.X; x += ChunkSize)
                    {
                        var from = Vector3I.Max(new Vector3I(x, y, z), _tileOrigin);
                        var to = Vector3I.Min(new Vector3I(x + ChunkSize, y + ChunkSize, z + ChunkSize), end);
                        _hurriedRegions.Add(new KeyValuePair<Vector3I, Vector3I>(from, to - from));
                    }
                }
            }
            _hurriedBuffer = new Tile[ChunkSize * ChunkSize * ChunkSize];
        }

        /// <summary>
        /// Reads every part not read yet; true once all of them are in. Parts that fail stay
        /// unknown, and Process treats unknown tiles as blocked.
        /// </summary>
        public bool FetchHurried(IDirectorUniverseFacade facade)
        {
            if (_fetched) return true;
            if (_hurriedRegions == null) PrepareFetchHurried();

            for (var i = _hurriedRegions.Count - 1; i >= 0; i--)
            {
                var origin = _hurriedRegions[i].Key;
                var size = _hurriedRegions[i].Value;
                if (!facade.ReadTileRegion(origin, size, _hurriedBuffer, TileAccessFlags.None, ChunkFetchKind.PathFinder, EntityId.NullEntityId)) continue;

                var offset = origin - _tileOrigin;
                for (var y = 0; y < size.Y; y++)
                {
                    for (var z = 0; z < size.Z; z++)
                    {
                        for (var x = 0; x < size.X; x++)
                        {
                            var index = TileIndex(x + offset.X, y + offset.Y, z + offset.Z);
                            _tiles[index] = _hurriedBuffer[x + z * size.X + y * size.X * size.Z];
                            _tileLoaded[index] = true;
                        }
                    }
                }
                _hurriedRegions.RemoveAt(i);
            }

            if (_hurriedRegions.Count > 0) return false;
            _fetched = true;
            _hurriedBuffer = null;
            return true;
        }

        /// <summary>
        /// Dijkstra from the center over standable cells. Steps go to the 8 horizontal neighbours,
        /// one tile up or down for straight steps; diagonals need both sides free so corners are
        /// not cut. Each cell adds the worst path finding penalty of its tiles.
        /// </summary>
        public void Process()
        {
            ResolveCompoundFillers();

            var cellCount = _size.X * _size.Y * _size.Z;
            var standable = new bool[cellCount];
            var penalty = new int[cellCount];
            for (var y = 0; y < _size.Y; y++)
            {
                for (var z = 0; z < _size.Z; z++)
                {
                    for (var x = 0; x < _size.X; x++)
                    {
                        int cellPenalty;
                        var index = CellIndex(x, y, z);
                        standable[index] = CanStand(x, y, z, out cellPenalty);
                        penalty[index] = cellPenalty;
                    }
                }
            }

            _cost = new int[cellCount];
            _parent = new int[cellCount];
            for (var i = 0; i < cellCount; i++)
            {
                _cost[i] = Unreachable;
                _parent[i] = -1;
            }

            var start = _center.ToVector3I() - _min;
            if (!InCells(start.X, start.Y, start.Z)) return;

            // The villager is where it is, so the center counts as reached even when its tiles
            // did not load or look blocked.
            var startIndex = CellIndex(start.X, start.Y, start.Z);
            _cost[startIndex] = 0;
            var open = new CellHeap();
            open.Push(startIndex, 0);

            while (open.Pop(out var current, out var currentCost))
            {
                if (currentCost > _cost[current]) continue;

                var cx = current % _size.X;
                var cz = (current / _size.X) % _size.Z;
                var cy = current / (_size.X * _size.Z);

                for (var dz = -1; dz <= 1; dz++)
                {
                    for (var dx = -1; dx <= 1; dx++)
                    {
                        if (dx == 0 && dz == 0) continue;
                        var diagonal = dx != 0 && dz != 0;

                        for (var dy = -1; dy <= 1; dy++)
                        {
                            if (diagonal && dy != 0) continue;
                            var nx = cx + dx;
                            var ny = cy + dy;
                            var nz = cz + dz;
                            if (!InCells(nx, ny, nz)) continue;

                            var next = CellIndex(nx, ny, nz);
                            if (!standable[next]) continue;

                            if (diagonal && !(standable[CellIndex(cx + dx, cy, cz)] && standable[CellIndex(cx, cy, cz + dz)])) continue;

                            // Climbing needs one more tile of head room over the lower column.
                            if (dy > 0 && !HeadRoom(cx, cy, cz)) continue;
                            if (dy < 0 && !HeadRoom(nx, ny, nz)) continue;

                            var cost = currentCost + (diagonal ? DiagonalCost : StraightCost) + (dy != 0 ? ClimbCost : 0) + penalty[next];
                            if (cost >= _cost[next] || cost >= Unreachable) continue;

                            _cost[next] = cost;
                            _parent[next] = current;
                            open.Push(next, cost);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Appends the cells from `from` back to the center, `from` first. A cell the grid did not
        /// reach starts with a jump (flagged true) to the reached cell nearest to it; when the walk
        /// ends elsewhere than at `center`, a jump to `center` closes it.
        /// </summary>
        public void WalkToCenter(DykstraGridPosition from, DykstraGridPosition center, Lyst<Pair<DykstraGridPosition, bool>> result)
        {
            var last = from;
            var cell = -1;

            if (_cost != null && Contains(from) && PathCost(from) < Unreachable)
            {
                cell = CellIndex(from.X - _min.X, from.Y - _min.Y, from.Z - _min.Z);
            }
            else
            {
                result.Add(new Pair<DykstraGridPosition, bool>(from, true));
                cell = NearestReachedCell(from);
                if (cell == -1)
                {
                    if (center != from) result.Add(new Pair<DykstraGridPosition, bool>(center, true));
                    return;
                }
            }

            // Parents always lead to a cheaper cell, so the walk ends at the grid's center.
            while (cell != -1)
            {
                last = CellPosition(cell);
                result.Add(new Pair<DykstraGridPosition, bool>(last, false));
                cell = _parent[cell];
            }

            if (last != center) result.Add(new Pair<DykstraGridPosition, bool>(center, true));
        }

        public void Dispose()
        {
            _tiles = null;
            _tileLoaded = null;
            _hurriedBuffer = null;
            _hurriedRegions = null;
            _cost = null;
            _parent = null;
        }

        public static DykstraGridPosition EntityPositionToGridPosition(Villager villager)
        {
            var position = villager.EntityLogic.Position();
            var shoulder = villager.EntityLogic.ShoulderHeight();
            // The villager's center sits over the middle of its 2x2 column, its shoulders
            // ShoulderHeight above its feet; a little slack keeps a standing villager on its floor.
            return new DykstraGridPosition(Vector3I.QhFloor(position - new Vector3D(0.5, shoulder - 0.1, 0.5)));
        }

        public static DykstraGridPosition WorldPositionToGridPosition(Vector3I position)
        {
            return new DykstraGridPosition(position);
        }

        public static DykstraGridPosition WorldPositionToGridPosition(Vector3D position)
        {
            return new DykstraGridPosition(Vector3I.QhFloor(position - new Vector3D(0.5, 0.0, 0.5)));
        }

        /// <summary>
        /// The point a villager walks to for a cell: the middle of its 2x2 column, shoulder high,
        /// as Villager.PathWalkTargetToPosition places it.
        /// </summary>
        public static Vector3D GridPositionToEntityPosition(Villager villager, DykstraGridPosition position)
        {
            return new Vector3D(position.X + 1.0, position.Y + villager.EntityLogic.ShoulderHeight(), position.Z + 1.0);
        }

        /// <summary>
        /// Replaces each jump (a segment with a flagged end) by one cell per step along it, still
        /// flagged, so a later check can find where the jump enters a grid.
        /// </summary>
        public static void UnrollPathJumps(Lyst<Pair<DykstraGridPosition, bool>> path)
        {
            if (path.Count < 2) return;
            var copy = path.ToArray();
            path.Clear();
            path.Add(copy[0]);
            for (var i = 1; i < copy.Length; i++)
            {
                var a = copy[i - 1];
                var b = copy[i];
                if (a.B || b.B)
                {
                    var delta = b.A.ToVector3I() - a.A.ToVector3I();
                    var steps = Math.Max(Math.Abs(delta.X), Math.Max(Math.Abs(delta.Y), Math.Abs(delta.Z)));
                    for (var s = 1; s < steps; s++)
                    {
                        var f = (double)s / steps;
                        var p = new Vector3I(
                            a.A.X + (int)Math.Round(delta.X * f),
                            a.A.Y + (int)Math.Round(delta.Y * f),
                            a.A.Z + (int)Math.Round(delta.Z * f));
                        path.Add(new Pair<DykstraGridPosition, bool>(new DykstraGridPosition(p), true));
                    }
                }
                path.Add(b);
            }
        }

        /// <summary>
        /// Merges neighbouring entries on the same cell; the merged entry is flagged when either was.
        /// </summary>
        public static void RemovePathDuplicates(Lyst<Pair<DykstraGridPosition, bool>> path)
        {
            if (path.Count < 2) return;
            var write = 0;
            for (var read = 1; read < path.Count; read++)
            {
                var kept = path[write];
                var entry = path[read];
                if (entry.A == kept.A)
                {
                    if (entry.B && !kept.B) path[write] = new Pair<DykstraGridPosition, bool>(kept.A, true);
                    continue;
                }
                path[++write] = entry;
            }
            path.Clip(write + 1);
        }

        /// <summary>
        /// Drops duplicates and every point in the middle of a straight run whose three points
        /// share their flag, leaving the corners.
        /// </summary>
        public static void SimplifyPath(Lyst<Pair<DykstraGridPosition, bool>> path)
        {
            RemovePathDuplicates(path);
            if (path.Count < 3) return;

            var write = 0;
            for (var read = 1; read < path.Count - 1; read++)
            {
                var a = path[write];
                var b = path[read];
                var c = path[read + 1];
                if (a.B == b.B && b.B == c.B && Straight(a.A.ToVector3I(), b.A.ToVector3I(), c.A.ToVector3I())) continue;
                path[++write] = b;
            }
            path[++write] = path[path.Count - 1];
            path.Clip(write + 1);
        }

        private static bool Straight(Vector3I a, Vector3I b, Vector3I c)
        {
            var ab = b - a;
            var bc = c - b;
            var cx = (long)ab.Y * bc.Z - (long)ab.Z * bc.Y;
            var cy = (long)ab.Z * bc.X - (long)ab.X * bc.Z;
            var cz = (long)ab.X * bc.Y - (long)ab.Y * bc.X;
            var dot = (long)ab.X * bc.X + (long)ab.Y * bc.Y + (long)ab.Z * bc.Z;
            return cx == 0 && cy == 0 && cz == 0 && dot > 0;
        }

        private static int FloorToChunk(int value)
        {
            return (int)Math.Floor(value / (double)ChunkSize) * ChunkSize;
        }

        private int CellIndex(int x, int y, int z)
        {
            return x + z * _size.X + y * _size.X * _size.Z;
        }

        private DykstraGridPosition CellPosition(int index)
        {
            var x = index % _size.X;
            var z = (index / _size.X) % _size.Z;
            var y = index / (_size.X * _size.Z);
            return new DykstraGridPosition(_min + new Vector3I(x, y, z));
        }

        private bool InCells(int x, int y, int z)
        {
            return x >= 0 && y >= 0 && z >= 0 && x < _size.X && y < _size.Y && z < _size.Z;
        }

        private int TileIndex(int x, int y, int z)
        {
            return x + z * _tileSize.X + y * _tileSize.X * _tileSize.Z;
        }

        /// <summary>
        /// Tile of the box at cell coordinates (cell y is the feet level, tile layer y + 1).
        /// </summary>
        private bool TryTile(int x, int y, int z, out Tile tile)
        {
            var index = TileIndex(x, y + 1, z);
            tile = _tiles[index];
            return _tileLoaded[index] && tile.Configuration != null;
        }

        private bool CanStand(int x, int y, int z, out int penalty)
        {
            penalty = 0;
            var floor = false;
            for (var a = 0; a < Footprint; a++)
            {
                for (var b = 0; b < Footprint; b++)
                {
                    Tile tile;
                    if (!TryTile(x + a, y - 1, z + b, out tile)) return false;
                    if (tile.Configuration.Solid) floor = true;
                    penalty = Math.Max(penalty, tile.Configuration.PathFindingPenalty);

                    for (var h = 0; h < Clearance; h++)
                    {
                        if (!TryTile(x + a, y + h, z + b, out tile)) return false;
                        if (!tile.Configuration.Open) return false;
                        penalty = Math.Max(penalty, tile.Configuration.PathFindingPenalty);
                    }
                }
            }
            return floor;
        }

        private bool HeadRoom(int x, int y, int z)
        {
            for (var a = 0; a < Footprint; a++)
            {
                for (var b = 0; b < Footprint; b++)
                {
                    Tile tile;
                    if (!TryTile(x + a, y + Clearance, z + b, out tile) || !tile.Configuration.Open) return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Filler tiles of multi-tile objects stand for the tile they belong to, as far as that
        /// tile lies in the box.
        /// </summary>
        private void ResolveCompoundFillers()
        {
            for (var y = 0; y < _tileSize.Y; y++)
            {
                for (var z = 0; z < _tileSize.Z; z++)
                {
                    for (var x = 0; x < _tileSize.X; x++)
                    {
                        var index = TileIndex(x, y, z);
                        if (!_tileLoaded[index] || _tiles[index].Configuration == null || !_tiles[index].Configuration.CompoundFiller) continue;
                        var offset = _tiles[index].Configuration.CompoundOffset(_tiles[index]);
                        var nx = x + offset.X;
                        var ny = y + offset.Y;
                        var nz = z + offset.Z;
                        if (nx < 0 || ny < 0 || nz < 0 || nx >= _tileSize.X || ny >= _tileSize.Y || nz >= _tileSize.Z) continue;
                        var core = TileIndex(nx, ny, nz);
                        if (_tileLoaded[core]) _tiles[index] = _tiles[core];
                    }
                }
            }
        }

        private int NearestReachedCell(DykstraGridPosition target)
        {
            if (_cost == null) return -1;
            var best = -1;
            var bestDistance = long.MaxValue;
            for (var i = 0; i < _cost.Length; i++)
            {
                if (_cost[i] >= Unreachable) continue;
                var p = CellPosition(i);
                long dx = p.X - target.X, dy = p.Y - target.Y, dz = p.Z - target.Z;
                var distance = dx * dx + dy * dy * 4 + dz * dz;
                if (distance < bestDistance || (distance == bestDistance && _cost[i] < _cost[best]))
                {
                    best = i;
                    bestDistance = distance;
                }
            }
            return best;
        }

        /// <summary>
        /// Binary min-heap of cells by cost; stale entries are skipped by the caller.
        /// </summary>
        private sealed class CellHeap
        {
            private int[] _cells = new int[256];
            private int[] _costs = new int[256];
            private int _count;

            public void Push(int cell, int cost)
            {
                if (_count == _cells.Length)
                {
                    Array.Resize(ref _cells, _count * 2);
                    Array.Resize(ref _costs, _count * 2);
                }
                var i = _count++;
                while (i > 0)
                {
                    var parent = (i - 1) / 2;
                    if (_costs[parent] <= cost) break;
                    _cells[i] = _cells[parent];
                    _costs[i] = _costs[parent];
                    i = parent;
                }
                _cells[i] = cell;
                _costs[i] = cost;
            }

            public bool Pop(out int cell, out int cost)
            {
                if (_count == 0)
                {
                    cell = -1;
                    cost = 0;
                    return false;
                }
                cell = _cells[0];
                cost = _costs[0];
                var lastCell = _cells[--_count];
                var lastCost = _costs[_count];
                var i = 0;
                while (true)
                {
                    var child = i * 2 + 1;
                    if (child >= _count) break;
                    if (child + 1 < _count && _costs[child + 1] < _costs[child]) child++;
                    if (_costs[child] >= lastCost) break;
                    _cells[i] = _cells[child];
                    _costs[i] = _costs[child];
                    i = child;
                }
                _cells[i] = lastCell;
                _costs[i] = lastCost;
                return true;
            }
        }
    }
}
