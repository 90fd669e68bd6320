/*
 * Maintains village waypoints and a coarse navigation mesh of chunk-sized nodes, and plans
 * villager paths with a local Dykstra grid that falls back to the mesh. Waypoints are loaded from
 * and saved to a blob store, and each new waypoint queues its chunk for mesh building; built nodes
 * then spread to neighbouring chunks while some waypoint lies within range. Update builds nodes
 * and refreshes their paths by passing grids through pending, processable and ready slots, and
 * ProcessGridNode runs the search itself on a worker. FindPath is a coroutine that joins the local
 * grid with mesh paths, and the Find*Waypoint methods choose destinations.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Plukit.Base;
using Dornenor.Collections;
using Dornenor.Core;
using Dornenor.Items;
using Dornenor.Logic;
using Dornenor.Tiles;

namespace Dornenor.Behavior {
	public class PathFinder {

		/// <summary>
		/// Name of the chunk activity set that feeds chunks into mesh building; an entry is removed
		/// once its chunk has been sampled.
		/// </summary>
		private const string PathFinderActivityDatabase = "pathfinder_activity";
		/// <summary>
		/// A chunk farther than this from every waypoint gets no mesh node, which bounds how far
		/// the mesh spreads.
		/// </summary>
		private const double MeshMaxRange = 64f;

		private readonly Village _village;

		private readonly BlobBinding _persistenceBlob;

		private readonly Dornenor.Collections.Vector3IMap<Waypoint> _waypoints = new Dornenor.Collections.Vector3IMap<Waypoint>();

		private readonly ChunkKeyMap<MeshNode> _mesh = new ChunkKeyMap<MeshNode>();
		/// <summary>
		/// Tile window sampled per chunk, 8 wide, 10 tall and 8 deep, read from one tile below the
		/// chunk key; _sampleTiles is its reused buffer, indexed x + z*8 + y*64.
		/// </summary>
		private static Vector3I _sampleRegion = new Vector3I(8, 10, 8);
		private readonly Tile[] _sampleTiles = new Tile[_sampleRegion.Volume()];

		private readonly Plukit.Base.UniqueQueue<ChunkKey> _meshBuildQueue = new Plukit.Base.UniqueQueue<ChunkKey>();
		/// <summary>
		/// Nodes whose paths need rebuilding; the priority queue is served first and receives newly
		/// created nodes.
		/// </summary>
		private readonly Plukit.Base.UniqueQueue<ChunkKey> _meshRefreshQueue = new Plukit.Base.UniqueQueue<ChunkKey>();
		private readonly Plukit.Base.UniqueQueue<ChunkKey> _meshPriorityRefreshQueue = new Plukit.Base.UniqueQueue<ChunkKey>();


		/// <summary>
		/// Grid for the node being refreshed while it still fetches tiles; only Update touches it.
		/// </summary>
		private DykstraGrid _pendingGrid;
		private ChunkKey _pendingGridNode = ChunkKey.Invalid;

		/// <summary>
		/// Hand-off slot to the worker; it stays set until ProcessGridNode finishes, so at most one
		/// refresh grid is processed at a time.
		/// </summary>
		private DykstraGrid _processableGrid;
		private readonly object _processableGridLock = new object();
		private ChunkKey _processableGridNode = ChunkKey.Invalid;

		/// <summary>
		/// Processed grid published by the worker and collected at the start of the next Update.
		/// </summary>
		private DykstraGrid _readyGrid;
		private readonly object _readyGridLock = new object();
		private ChunkKey _readyGridNode = ChunkKey.Invalid;

		/// <summary>
		/// Prepare is called once per Update and Check before each costly step, so Update stops
		/// doing work once the limiter refuses.
		/// </summary>
		private readonly LoopLimiter _limiter = new LoopLimiter(10, 1000);

		/// <summary>
		/// Loads saved waypoints; a kind missing from the database is replaced by the pathing kind
		/// so the entry still loads, and each waypoint's chunk is queued for mesh building.
		/// </summary>
		public PathFinder(Village village) {
			this._village = village;
			var blobPath = PathFacade.GetFullPath(PathFacade.Combine(GameContext.ContentLoader.LocalContentDirectory, "waypoints.bsdb"));
			this._persistenceBlob = ServerContext.BlobStorage.Fetch("waypoints", blobPath);

			var blob = this._persistenceBlob.Get();
			var waypoints = blob.FetchBlob("waypoints");

			foreach (var point in waypoints.KeyValueIteratable) {
				var stateBlob = point.Value.Blob();

				WaypointKind waypointKind;
				if (!GameContext.WaypointDatabase.TryGet(stateBlob.GetString("waypointKind"), out waypointKind)) {
					Logger.WriteLine("Waypoint kind: " + stateBlob.GetString("waypointKind") + " is missing. Replacing with a normal pathing kind.");
					waypointKind = WaypointDatabase.Pathing;
				}

				var position = stateBlob.FetchBlob("position").GetVector3I();
				var waypoint = new Waypoint(waypointKind, position);
				this._waypoints.Add(position, waypoint);
				var key = new ChunkKey(position);
				this._meshBuildQueue.Enqueue(key);
			}
		}

		public void Update(Timestep step, IDirectorUniverseFacade facade) {
			// manually register waypoints here that are wished from outside of director execution
			while (true) {
				// The lock covers only the dequeue, so RegisterWaypoint, which flushes to storage,
				// runs without holding it.
				Pair<WaypointKind, Vector3I> request;
				lock (this._wayPointRequests) {
					if (this._wayPointRequests.Count == 0) {
						break;
					}
					request = this._wayPointRequests.Dequeue();
				}
				this.RegisterWaypoint(request.A, request.B);
			}

			// Every waypoint is ticked each Update, before any mesh work.
			foreach (var waypoint in this._waypoints) {
				waypoint.Value.Update(step);
			}

			ChunkKey finishedMeshNodeCoordinate = ChunkKey.Invalid;
			DykstraGrid finishedGrid;
			ChunkKey finishedNode;

			this._limiter.Prepare();

			finishedNode = ChunkKey.Invalid;
			// The worker's result is taken and its slot emptied under the lock, so the same grid
			// is not applied twice.
			lock (this._readyGridLock) {
				finishedGrid = this._readyGrid;
				this._readyGrid = null;
				finishedNode = this._readyGridNode;
			}
			if (finishedGrid != null) {
				MeshNode node;
				if (this._mesh.TryGetValue(finishedNode, out node)) {
					// Old paths are dropped before the new grid adds waypoint links, candidate
					// paths to every other node and neighbour links.
					node.ClearOldPaths();

					// set node public waypoint connections
					foreach (var waypoint in this._waypoints) {
						if (finishedGrid.Contains(waypoint.Value.GridPosition)) {
							node.AddPathToWaypoint(finishedGrid, waypoint.Value);
						}
					}

					foreach (var edgeNodeKvp in this._mesh) {
						if (edgeNodeKvp.Value != node) {
							node.PathCandidate(finishedGrid, edgeNodeKvp.Value);
						}
					}

					// initial built connections to neighbouring nodes
					node.ConnectNeighbours(this._mesh);
				}

				// The grid is disposed whether or not its node still exists.
				finishedGrid.Dispose();

				// Only a head that matches the finished node is removed, so other queued refreshes
				// stay queued.
				if (this._meshRefreshQueue.Peek(out ChunkKey coordinate)) {
					if (coordinate == finishedNode) {
						this._meshRefreshQueue.Dequeue();
					}
				}

				if (this._meshPriorityRefreshQueue.Peek(out ChunkKey prio)) {
					if (prio == finishedNode) {
						this._meshPriorityRefreshQueue.Dequeue();
					}
				}
			}

			finishedGrid = this._pendingGrid;
			finishedNode = this._pendingGridNode;

			// With no grid mid-fetch, one is started for the head of the priority queue or else
			// the normal refresh queue; that head stays queued until its ready grid is applied.
			// Start and target are both the node's position.
			if (finishedGrid == null) {
				if (this._limiter.Check()) {
					if (this._meshPriorityRefreshQueue.Peek(out finishedNode) || this._meshRefreshQueue.Peek(out finishedNode)) {
						if (this._mesh.TryGetValue(finishedNode, out var node)) {
							finishedGrid = new DykstraGrid(node.GridPosition, node.GridPosition);
							this._pendingGrid = finishedGrid;
							this._pendingGridNode = finishedNode;
						}
					}
				}
			}

			if (finishedGrid != null) {
				if (this._limiter.Check()) {
					// Fetch may take several Updates; once it returns true the grid moves to the
					// worker only if the processable slot is free, otherwise it stays pending and
					// is fetched again next Update.
					if (finishedGrid.Fetch(facade)) {
						var sendOff = false;
						lock (this._processableGridLock) {
							if (this._processableGrid == null) {
								this._processableGrid = finishedGrid;
								this._processableGridNode = finishedNode;
								sendOff = true;
								this._pendingGrid = null;
							}
						}

						if (sendOff) {
							GameContext.Worker.FireAndForget(this.ProcessGridNode, null);
						}
					}
				}
			}

			// Caps how many unreadable chunks the scan below skips before giving up.
			var fetchLimit = 10;
			while (this._limiter.Check()) {

				if (this._meshBuildQueue.Count == 0) {
					// An empty build queue is topped up with one chunk from the activity database
					// per pass.
					if (ServerContext.ChunkActivityDatabase.Peek(PathFinderActivityDatabase, out var coordinate)) {
						this._meshBuildQueue.Enqueue(coordinate);
					}
				}

				finishedMeshNodeCoordinate = ChunkKey.Invalid;

				// Takes the first queued chunk whose tile window can be read. With 11 unreadable
				// chunks, fetchLimit counts 10 down to 0 and the eleventh failure ends the scan
				// with no key, which ends Update.
				foreach (var key in this._meshBuildQueue) {
					if (!this._meshBuildQueue.Contains(key)) {
						continue;
					}

					finishedMeshNodeCoordinate = key;

					if (facade.ReadTileRegion(finishedMeshNodeCoordinate.Vector3I() + new Vector3I(0, -1, 0), _sampleRegion, this._sampleTiles, TileAccessFlags.None, ChunkFetchKind.PathFinder, EntityId.NullEntityId)) {
						break;
					}

					finishedMeshNodeCoordinate = ChunkKey.Invalid;
					if (fetchLimit-- > 0) {
						continue;
					}

					fetchLimit = 1;
					break;
				}

				// No readable chunk, or an empty queue, ends this Update.
				if (finishedMeshNodeCoordinate == ChunkKey.Invalid) {
					return;
				}

				// The chunk leaves both sources whether or not it ends up with a node.
				ServerContext.ChunkActivityDatabase.Remove(PathFinderActivityDatabase, finishedMeshNodeCoordinate);
				this._meshBuildQueue.Remove(finishedMeshNodeCoordinate);
				// A node is kept or built only if some waypoint's tile center lies within
				// MeshMaxRange of the chunk center.
				var found = false;
				foreach (var waypoint in this._waypoints) {
					if (finishedMeshNodeCoordinate.DistanceFromCenter(waypoint.Value.Position.ToTileCenterVector3D()) < MeshMaxRange) {
						found = true;
						break;
					}
				}

				if (!found) {
					continue;
				}

				// An existing node gets a normal refresh. A new one needs a standable spot, is
				// linked to built neighbours, is refreshed with priority and queues its
				// neighbours, so the mesh grows outward until no waypoint is in range.
				if (this._mesh.TryGetValue(finishedMeshNodeCoordinate, out var node)) {
					this._meshRefreshQueue.Enqueue(finishedMeshNodeCoordinate);
				} else {
					if (!FindBestMeshPosition(finishedMeshNodeCoordinate.Vector3I() + new Vector3I(0, -1, 0), _sampleRegion, this._sampleTiles, out var meshPosition)) {
						continue;
					}

					node = new MeshNode(finishedMeshNodeCoordinate, meshPosition);
					this._mesh.Add(finishedMeshNodeCoordinate, node);
					node.ConnectNeighbours(this._mesh);
					this._meshPriorityRefreshQueue.Enqueue(finishedMeshNodeCoordinate);

					foreach (var neighbour in node.Neighbours) {
						this._meshBuildQueue.Enqueue(neighbour);
					}
				}
			}
		}

		/// <summary>
		/// Runs on a worker: reads the hand-off slot, runs the search, publishes to the ready slot
		/// and only then frees the processable slot, so Update cannot hand over another grid while
		/// this one is processing.
		/// </summary>
		private void ProcessGridNode(object argument) {
			var processableGrid = default(DykstraGrid);
			var processableNode = ChunkKey.Invalid;

			lock (this._processableGridLock) {
				processableGrid = this._processableGrid;
				processableNode = this._processableGridNode;
			}

			processableGrid.Process();

			lock (this._readyGridLock) {
				this._readyGrid = processableGrid;
				this._readyGridNode = processableNode;
			}

			lock (this._processableGridLock) {
				this._processableGrid = null;
			}
		}

		/// <summary>
		/// Picks a standing spot in the sampled window, a solid tile with two open tiles above it.
		/// First, each compound filler tile whose offset lands inside the window is replaced by the
		/// tile it points to, which changes the caller's buffer.
		/// </summary>
		private static bool FindBestMeshPosition(Vector3I corner, Vector3I size, Tile[] tiles, out Vector3I meshPosition) {
			var length = size.X * size.Z;

			for (var y = 0; y < size.Y; y++) {
				for (var z = 0; z < size.Z; z++) {
					for (var x = 0; x < size.X; x++) {
						var index = x + z * size.X + y * length;
						if (tiles[index].Configuration.CompoundFiller) {
							var compoundOffset = tiles[index].Configuration.CompoundOffset(tiles[index]);
							var ndx = x + compoundOffset.X;
							var ndy = y + compoundOffset.Y;
							var ndz = z + compoundOffset.Z;
							if (ndx >= 0 && ndx < size.X && ndy >= 0 && ndy < size.Y && ndz >= 0 && ndz < size.Z) {
								var ind2 = ndx + ndz * size.X + ndy * length;
								tiles[index] = tiles[ind2];
							}
						}
					}
				}
			}

			// Low floors win first, then closeness to the column center (4,4): each layer costs
			// 100, each tile off center in x or z costs 2, plus the three tiles' penalties. A
			// floor at x=0,z=0,y=0 with no penalties scores 16 and beats x=4,z=4,y=1 at 100.
			// Returns false, with the window center as position, when no spot qualifies.
			var bestScore = int.MaxValue;
			meshPosition = corner + size / 2;

			// y stops at size.Y - 3 so index + 2*length stays inside the buffer.
			for (var y = 0; y < size.Y - 2; y++) {
				for (var z = 0; z < size.Z; z++) {
					for (var x = 0; x < size.X; x++) {
						var index = x + z * size.X + y * length;
						if (tiles[index].Configuration.Solid && tiles[index + length].Configuration.Open && tiles[index + length * 2].Configuration.Open) {
							var score = Math.Abs(x - size.X / 2) * 2 + Math.Abs(z - size.Z / 2) * 2 + y * 100 + tiles[index].Configuration.PathFindingPenalty + tiles[index + length].Configuration.PathFindingPenalty + tiles[index + length * 2].Configuration.PathFindingPenalty;

							if (score < bestScore) {
								bestScore = score;
								meshPosition = corner + new Vector3I(x, y + 1, z);
							}
						}
					}
				}
			}

			return bestScore < int.MaxValue;
		}

		/// <summary>
		/// The caller iterates the returned coroutine, resuming at each yielded step;
		/// gridPathResult holds the finished path once it ends.
		/// </summary>
		public IEnumerable<Timestep> FindPath(Villager villager, PathWalkTarget target, Lyst<Pair<DykstraGridPosition, bool>> gridPathResult) {
			return Trace.CoroutineTraceScope.Trace(Trace.TraceKeys.PathFinderFindPath, this.FindPathInner(villager, target, gridPathResult));
		}

		/// <summary>
		/// Distance estimate that weighs vertical change double, scales by 10000, raises to the
		/// power 1.2, multiplies by 10 and caps at 999999999. A one-tile horizontal gap gives
		/// 10000^1.2 * 10, about 630957; a one-tile vertical gap counts as two, giving about 1.45
		/// million.
		/// </summary>
		public static int ReallyHorriblePathCostEstimate(Vector3D a, Vector3D b) {
			var d = a - b;

			d.Y *= 2f;

			var est = d.Length() * 10000f;
			est = Math.Pow(est, 1.2);
			est *= 10;
			if (est > 999999999)
				est = 999999999;

			return (int) est;
		}

		/// <summary>
		/// The path is built in reverse, from target toward start, and is reversed and simplified
		/// at the end.
		/// </summary>
		private IEnumerable<Timestep> FindPathInner(Villager villager, PathWalkTarget target, Lyst<Pair<DykstraGridPosition, bool>> gridPathResult) {
			var startGridPosition = DykstraGrid.EntityPositionToGridPosition(villager);
			var targetGridPosition = DykstraGrid.WorldPositionToGridPosition(target.Position);

			Vector3I min, max;
			// When the target offers a preferred region, its min corner becomes the grid target.
			if (target.FindPreferedRegionForPathWalkTarget(villager, out min, out max)) {
				targetGridPosition = new DykstraGridPosition(min);
			}

			var grid = new DykstraGrid(startGridPosition, targetGridPosition);

			grid.PrepareFetchHurried();

			var fetchStart = villager.Step;
			// Up to 30 hurried fetch attempts, resuming at steps spaced 100000 apart from the
			// first; after the last attempt the grid is processed with whatever was fetched.
			for (var i = 0; i < 30; i++) {
				if (grid.FetchHurried(villager.Village.VillageDirector.UniverseFacade)) {
					break;
				}

				yield return fetchStart + 100000 * i;
			}

			// The search runs on a worker, and the coroutine polls it once per step.
			var work = GameContext.Worker.Execute<bool>(() => {
				grid.Process();
				return true;
			});

			while (!work.IsCompleted) {
				yield return villager.Step + 1;
			}

			work.TakeResult();

			var pending = Allocator.PriorityQueueAllocator.Allocate();

			var entityPos = villager.EntityLogic.Position();

			// If the local grid reaches the target at a cost under 99999, it alone supplies the
			// path.
			if (grid != null && grid.Contains(targetGridPosition) && grid.PathCost(targetGridPosition) < 99999) {
				grid.WalkToCenter(targetGridPosition, startGridPosition, gridPathResult);
			} else {
				MeshNode bestNode = null;

				using (new Trace.TraceScope(Trace.TraceKeys.PathFinderFindPathMesh)) {
					// Source pass: each node starts from its estimate to the villager, or from its
					// real grid cost when the grid covers it and that is not higher, then
					// Dijkstra-style relaxation lowers scores through mesh connections and records
					// PathSource links. Marked flags skip stale queue entries.
					foreach (var node in this._mesh) {
						node.Value.PathSource = null;
						var sourceScore = ReallyHorriblePathCostEstimate(node.Value.Position.ToTileCenterVector3D(), entityPos);

						var gridPosition = node.Value.GridPosition;
						if (grid.Contains(gridPosition)) {
							var gridPathCost = grid.PathCost(gridPosition);

							if (gridPathCost > sourceScore) {
								Console.WriteLine("Actual path cost higher than estimated path cost");
							} else {
								sourceScore = gridPathCost;
							}
						}

						node.Value.PathSourceScore = (int) sourceScore;
						node.Value.PathSourceMarked = false;
						pending.Enqueue(node.Value, (int) sourceScore);
					}

					while (pending.Dequeue(out var current, out _)) {
						if (current.PathSourceMarked) {
							continue;
						}

						current.PathSourceMarked = true;

						foreach (var connection in current.Mesh) {
							if (!this._mesh.TryGetValue(connection.Key, out var link)) {
								continue;
							}

							var score = connection.Value.PathCost + current.PathSourceScore;
							if (score >= link.PathSourceScore) {
								continue;
							}

							link.PathSourceScore = score;
							link.PathSource = current;
							pending.Enqueue(link, score);
						}
					}

					// Target pass: the same relaxation seeded from the target, recording
					// PathTarget links.
					var targetPos = DykstraGrid.GridPositionToEntityPosition(villager, targetGridPosition);

					foreach (var node in this._mesh) {
						node.Value.PathTarget = null;
						var targetScore = ReallyHorriblePathCostEstimate(node.Value.Position.ToTileCenterVector3D(), targetPos);
						node.Value.PathTargetScore = (int) targetScore;
						node.Value.PathTargetMarked = false;
						pending.Enqueue(node.Value, (int) targetScore);
					}

					while (pending.Dequeue(out var current, out _)) {
						if (current.PathTargetMarked) {
							continue;
						}

						current.PathTargetMarked = true;

						foreach (var connection in current.Mesh) {
							if (!this._mesh.TryGetValue(connection.Key, out var link)) {
								continue;
							}

							var score = connection.Value.PathCost + current.PathTargetScore;
							if (score >= link.PathTargetScore) {
								continue;
							}

							link.PathTargetScore = score;
							link.PathTarget = current;
							pending.Enqueue(link, score);
						}
					}

					// The node with the smallest source-plus-target score joins the two trees; a
					// sum at or above 999999999 never qualifies.
					var bestScore = 999999999;
					foreach (var node in this._mesh) {
						var score = node.Value.PathTargetScore + node.Value.PathSourceScore;
						if (score < bestScore) {
							bestNode = node.Value;
							bestScore = score;
						}
					}
				}

				// With no mesh node chosen, the grid's own walk from the target is used.
				if (bestNode == null) {
					grid.WalkToCenter(targetGridPosition, startGridPosition, gridPathResult);
				} else {
					// nodes runs from the villager side through bestNode to the node nearest the
					// target: the PathSource chain is collected and reversed, then the PathTarget
					// chain is appended.
					var nodes = new List<MeshNode>();
					MeshNode node = bestNode;
					for (; node != null; node = node.PathSource) {
						nodes.Add(node);
					}

					nodes.ReverseValues();
					node = bestNode;
					while (node.PathTarget != null) {
						node = node.PathTarget;
						nodes.Add(node);
					}

					var targetNode = nodes[nodes.Count - 1];

					// The exit from the last node uses its stored path to that waypoint if it has
					// one, else a direct pair of points.
					if (targetNode.Waypoints.TryGetValue(target.Position, out var exitPath)) {
						gridPathResult.AddAll(exitPath.Path);
					} else {
						gridPathResult.Add(new Pair<DykstraGridPosition, bool>(targetGridPosition, true));
						gridPathResult.Add(new Pair<DykstraGridPosition, bool>(targetNode.GridPosition, true));
					}

					// Mesh legs are appended from the target end toward the start, each using the
					// stored path between the two nodes or a direct pair.
					for (var i = nodes.Count - 1; i >= 1; i--) {
						targetNode = nodes[i - 1];
						var sourceNode = nodes[i];
						if (targetNode.Mesh.TryGetValue(sourceNode.MeshKey, out var pathNode)) {
							gridPathResult.AddAll(pathNode.Path);
						} else {
							gridPathResult.Add(new Pair<DykstraGridPosition, bool>(targetNode.GridPosition, true));
							gridPathResult.Add(new Pair<DykstraGridPosition, bool>(sourceNode.GridPosition, true));
						}
					}

					// Finally the grid walks from the first node back to the villager, and
					// OptimizePathWithGrid shortens whatever the grid covers.
					var firstNode = nodes[0];
					grid.WalkToCenter(firstNode.GridPosition, startGridPosition, gridPathResult);

					this.OptimizePathWithGrid(grid, gridPathResult, startGridPosition);
				}
			}

			// The pooled queue is cleared before release; the path is then flipped to start-first
			// and simplified.
			pending.Clear();
			Allocator.PriorityQueueAllocator.Release(ref pending);

			grid.Dispose();
			gridPathResult.ReverseValues();
			DykstraGrid.SimplifyPath(gridPathResult);
		}

		/// <summary>
		/// The path is still target-first here, so the first point the grid contains is the covered
		/// point furthest toward the target; everything after it is cut and replaced by the grid's
		/// own walk back to the start.
		/// </summary>
		private void OptimizePathWithGrid(DykstraGrid grid, Lyst<Pair<DykstraGridPosition, bool>> gridPath, DykstraGridPosition center) {
			DykstraGrid.UnrollPathJumps(gridPath);
			DykstraGrid.RemovePathDuplicates(gridPath);

			for (var i = 0; i < gridPath.Count; i++) {
				if (!grid.ContainsCheaply(gridPath[i].A)) {
					continue;
				}

				var last = gridPath[i];
				gridPath.RemoveRange(i, gridPath.Count - i);
				grid.WalkToCenter(last.A, center, gridPath);
				return;
			}
		}

		/// <summary>
		/// Closest usable waypoint beyond exclusionRadius, measured to its tile center; Any matches
		/// every kind except Totem. The first eligible waypoint is kept as a fallback, so when all
		/// lie inside the radius that one is returned instead of null.
		/// </summary>
		public Waypoint FindNearbyWaypoint(Villager villager, WaypointKind kind, bool requireNotInUse, double exclusionRadius) {
			Waypoint nearby = null;
			var shortest = 999999999.0;
			var entityPos = villager.EntityLogic.Position();
			foreach (var waypoint in this._waypoints) {
				if (!waypoint.Value.CanUseWaypoint(villager, requireNotInUse)) {
					continue;
				}

				if (!(kind.Equals(WaypointDatabase.Any) && !waypoint.Value.Kind.Equals(WaypointDatabase.Totem)) && !waypoint.Value.Kind.Equals(kind)) {
					continue;
				}

				var distance = (waypoint.Value.Position.ToVector3D() + new Vector3D(0.5f) - entityPos).Length();

				nearby ??= waypoint.Value;

				if (distance <= exclusionRadius || distance >= shortest) {
					continue;
				}

				nearby = waypoint.Value;
				shortest = distance;
			}

			return nearby;
		}

		/// <summary>
		/// Same as the overload above, except the exclusion applies only when the flag is set,
		/// using the radius from Constants.
		/// </summary>
		public Waypoint FindNearbyWaypoint(Villager villager, WaypointKind kind, bool requireNotInUse, bool exclusionRadius) {
			Waypoint nearby = null;
			var shortest = 999999999.0;
			var entityPos = villager.EntityLogic.Position();
			foreach (var waypoint in this._waypoints) {
				if (!waypoint.Value.CanUseWaypoint(villager, requireNotInUse)) {
					continue;
				}

				if (!(kind.Equals(WaypointDatabase.Any) && !waypoint.Value.Kind.Equals(WaypointDatabase.Totem)) && !waypoint.Value.Kind.Equals(kind)) {
					continue;
				}

				var distance = (waypoint.Value.Position.ToVector3D() + new Vector3D(0.5f) - entityPos).Length();

				nearby ??= waypoint.Value;

				if (exclusionRadius && distance <= Constants.NearbyWaypointExclusionRadius) {
					continue;
				}

				if (distance >= shortest) {
					continue;
				}

				nearby = waypoint.Value;
				shortest = distance;
			}

			return nearby;
		}

		/// <summary>
		/// Uniform random pick among usable matches; unlike the nearby search, Any here also
		/// matches Totem waypoints.
		/// </summary>
		public Waypoint FindRandomWaypoint(Villager villager, WaypointKind kind, bool requireNotInUse, bool exclusionRadius) {
			var found = new List<Waypoint>();
			var entityPos = villager.EntityLogic.Position();
			foreach (var waypoint in this._waypoints) {
				if (!waypoint.Value.CanUseWaypoint(villager, requireNotInUse)) {
					continue;
				}

				if (!kind.Equals(WaypointDatabase.Any) && !waypoint.Value.Kind.Equals(kind)) {
					continue;
				}

				var distance = (waypoint.Value.Position.ToVector3D() + new Vector3D(0.5f) - entityPos).Length();

				if (exclusionRadius && distance <= Constants.NearbyWaypointExclusionRadius) {
					continue;
				}

				found.Add(waypoint.Value);
			}

			return found.Count > 0 ? GameContext.RandomSource.Pick(found) : null;
		}

		/// <summary>
		/// Ignores usability and distance; returns null when nothing matches.
		/// </summary>
		public Waypoint GetAnyRandomWaypoint(WaypointKind kind) {
			var found = new List<Waypoint>();
			foreach (var waypoint in this._waypoints) {
				if (!kind.Equals(WaypointDatabase.Any) && !waypoint.Value.Kind.Equals(kind)) {
					continue;
				}

				found.Add(waypoint.Value);
			}

			return found.Count > 0 ? GameContext.RandomSource.Pick(found) : null;
		}

		/// <summary>
		/// Random pick among usable matches within FarWaypointExclusionRadius and, when the flag is
		/// set, beyond NearbyWaypointExclusionRadius.
		/// </summary>
		public Waypoint FindCloseRandomWaypoint(Villager villager, WaypointKind kind, bool requireNotInUse, bool exclusionRadius) {
			var found = new List<Waypoint>();
			var entityPos = villager.EntityLogic.Position();
			foreach (var waypoint in this._waypoints) {
				if (!waypoint.Value.CanUseWaypoint(villager, requireNotInUse)) {
					continue;
				}

				if (!kind.Equals(WaypointDatabase.Any) && !waypoint.Value.Kind.Equals(kind)) {
					continue;
				}

				var length = (waypoint.Value.Position.ToVector3D() + new Vector3D(0.5f) - entityPos).Length();
				if (length > Constants.FarWaypointExclusionRadius) {
					continue;
				}

				if (exclusionRadius && length <= Constants.NearbyWaypointExclusionRadius) {
					continue;
				}

				found.Add(waypoint.Value);
			}

			return found.Count > 0 ? found[GameContext.RandomSource.Next(found.Count)] : null;
		}

		/// <summary>
		/// Returns the first waypoint, in map order, where someone other than this villager is
		/// checked in, or null.
		/// </summary>
		public Waypoint FindPopulatedWaypoint(Villager villager) {
			foreach (var waypoint in this._waypoints) {
				var checkedIn = waypoint.Value.CheckedIn;

				if (checkedIn.Contains(villager.Id) && checkedIn.Count > 1) {
					return waypoint.Value;
				}

				if (!checkedIn.Contains(villager.Id) && checkedIn.Count > 0) {
					return waypoint.Value;
				}
			}

			return null;
		}

		public bool TryGetWaypoint(Vector3I location, out Waypoint waypoint) {
			return this._waypoints.TryGetValue(location, out waypoint);
		}

		/// <summary>
		/// A new position is stored, its chunk queued for mesh building, and saved under the
		/// position's string key with an immediate flush. An existing position with another kind
		/// throws under a debugger; otherwise only the in-memory kind changes and the saved kind
		/// stays as it was.
		/// </summary>
		public Waypoint RegisterWaypoint(WaypointKind kind, Vector3I position) {
			if (!this._waypoints.TryGetValue(position, out var waypoint)) {
				waypoint = new Waypoint(kind, position);
				this._waypoints.Add(position, waypoint);

				var key = new ChunkKey(position);
				this._meshBuildQueue.Enqueue(key);

				var blob = this._persistenceBlob.Get();
				var keyString = waypoint.Position.ToString();
				var stateBlob = blob.FetchBlob("waypoints").FetchBlob(keyString);
				stateBlob.SetString("waypointKind", kind.Code);
				stateBlob.FetchBlob("position").SetVector3I(position);
				this._persistenceBlob.Flush();
			} else {
				if (!waypoint.Kind.Equals(kind)) {
					if (Debugger.IsAttached) {
						throw new Exception("bug, overlapping waypoint nodes");
					}

					waypoint.Kind = kind;
				}
			}

			return waypoint;
		}

		public void RemoveWaypoint(Vector3I position) {
			// Removal also deletes the waypoint's saved blob entry.
			if (this._waypoints.Remove(position)) {
				this._persistenceBlob.Get().FetchBlob("waypoints").Delete(position.ToString());
				this._persistenceBlob.Flush();
				return;
			}

			// A missing position throws only under a debugger; otherwise the call does nothing.
			if (Debugger.IsAttached) {
				throw new Exception("Tried to remove non existant waypoint at: " + position);
			}
		}

		// waypoint requests are only to be used from outside of a directors threads direct execution.
		private readonly Queue<Pair<WaypointKind, Vector3I>> _wayPointRequests = new Queue<Pair<WaypointKind, Vector3I>>();

		// only call this method from outside the directors thread
		//   the waypoint gets registered on the next Update
		public void RequestRegisterWaypoint(WaypointKind kind, Vector3I worldPos) {
			// The queue itself is the lock, matching the drain at the start of Update.
			lock (this._wayPointRequests) {
				this._wayPointRequests.Enqueue(new Pair<WaypointKind, Vector3I>(kind, worldPos));
			}
		}
	}
}
