/*
 * Builds a coarse navigation mesh of nodes spaced 8 tiles apart and registers villager instincts
 * by kind. Each MeshNode keeps pooled paths to waypoints and to neighbouring nodes. PathCandidate
 * links two nodes through a grid walk, storing a forward path in this node and a reversed copy in
 * the other. ConnectNeighbours adds straight two-point links to nearby nodes that have no link
 * yet. ClearOldPaths returns every path and its list to the Allocator pools. VillagerLogicDatabase
 * fills a static dictionary from loaded instincts, and GetInstinct falls back to the no-op
 * instinct for unknown kinds.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Plukit.Base;
using Dornenor.Behavior.Entities;
using Dornenor.Collections;
using Dornenor.Logic;
using Dornenor.Rendering;
using Dornenor.Tiles;

namespace Dornenor.Behavior
{
	[DebuggerDisplay("({Position}) - {MeshKey}")]
	public class MeshNode
	{
		/// <summary>
		/// Capacity reserved for grid-walked paths in PathCandidate so a typical walk does not
		/// regrow the list; it does not cap the path length.
		/// </summary>
		private const int ExpectedPathLength = 64;

		public Vector3I Position { get; private set; }
		public DykstraGridPosition GridPosition { get; private set; }
		public ChunkKey MeshKey = ChunkKey.Invalid;
		public Vector3IMap<MeshPath> Waypoints = new Vector3IMap<MeshPath>();
		/// <summary>
		/// Links keyed by the other node's MeshKey, stored in both nodes, so PathCandidate removes
		/// and adds them on both sides together.
		/// </summary>
		public ChunkKeyMap<MeshPath> Mesh = new ChunkKeyMap<MeshPath>();
		/// <summary>
		/// 26 slots are the 3x3x3 block of chunk offsets minus the node's own chunk.
		/// </summary>
		public readonly ChunkKey[] Neighbours = new ChunkKey[26];

		/* PATHFINDING ATTRIBUTES  */

		public int PathSourceScore;
		public MeshNode PathSource;
		public bool PathSourceMarked;

		public int PathTargetScore;
		public MeshNode PathTarget;
		public bool PathTargetMarked;

		public MeshNode(ChunkKey meshKey, Vector3I position)
		{
			MeshKey = meshKey;
			Position = position;
			GridPosition = new DykstraGridPosition(position);
			var index = 0;
			// Loops run y, then z, then x, so slot 0 is offset (-1,-1,-1). Offsets are scaled by 8
			// to reach adjacent keys, e.g. key (8,0,8) with offset (-1,0,1) gives (0,0,16).
			for (var y = -1; y <= 1; y++)
			{
				for (var z = -1; z <= 1; z++)
				{
					for (var x = -1; x <= 1; x++)
					{
						if (x == 0 && y == 0 && z == 0) { continue; }
						Neighbours[index++] = new ChunkKey(meshKey.Vector3I() + new Vector3I(x, y, z)*8);
					}
				}
			}
		}
		
		public void AddPathToWaypoint(DykstraGrid grid, Waypoint waypoint)
		{
			// The cost is read from the grid before the walk fills the pooled list, and the
			// MeshPath takes ownership of that list.
			var cost = grid.PathCost(waypoint.GridPosition);
			var path = Allocator.DykstraConnectionList.Allocate();
			grid.WalkToCenter(waypoint.GridPosition, GridPosition, path);
			
			var meshpath = Allocator.DykstraMeshPath.Allocate();
			meshpath.PathCost = cost;
			meshpath.Path = path;

			Waypoints.Add(waypoint.Position, meshpath);
		}
		
		// and now to link this MeshNode 
		// with it's neighboring MeshNodes (depending on whether or not we're able to actually pathfind there)
		public void PathCandidate(DykstraGrid grid, MeshNode node)
		{
			// Old links are dropped in both directions first, so a candidate that turns out
			// unreachable leaves the two nodes unlinked.
			MeshPath oldmeshpath;
			if (Mesh.TryGetValue(node.MeshKey, out oldmeshpath))
			{
				Mesh.Remove(node.MeshKey);
				oldmeshpath.ClearPath();
				Allocator.DykstraMeshPath.Release(ref oldmeshpath);
			}
			
			if (node.Mesh.TryGetValue(MeshKey, out oldmeshpath))
			{
				node.Mesh.Remove(MeshKey);
				oldmeshpath.ClearPath();
				Allocator.DykstraMeshPath.Release(ref oldmeshpath);
			}
			
			// the target must be within the grid's fuzz...
			if (!grid.Contains(node.GridPosition)) { return; }

			var cost = grid.PathCost(node.GridPosition);
			// A cost of 99999 or more counts as unreachable.
			if (!(cost < 99999)) { return; }

			var path = Allocator.DykstraConnectionList.Allocate();
			path.EnsureCapacity(ExpectedPathLength);
			grid.WalkToCenter(node.GridPosition, GridPosition, path);
			
			var meshpath = Allocator.DykstraMeshPath.Allocate();
			meshpath.PathCost = cost;
			meshpath.Path = path;
			
			Mesh.Add(node.MeshKey, meshpath);
			
			// The neighbour gets its own reversed list, so each MeshPath owns exactly one list and
			// ClearPath releases it once.
			var reversepath = Allocator.DykstraConnectionList.Allocate();
			reversepath.AddAllReverse(path);
			
			var reversemeshpath = Allocator.DykstraMeshPath.Allocate();
			reversemeshpath.PathCost = cost;
			reversemeshpath.Path = reversepath;
			
			node.Mesh.Add(MeshKey, reversemeshpath);
		}
		
		public void ClearOldPaths()
		{
			// Each path empties and releases its list before the MeshPath itself goes back to the
			// pool.
			foreach (var waypath in Waypoints)
			{
				var wp = waypath.Value;
				wp.ClearPath();
				Allocator.DykstraMeshPath.Release(ref wp);
			}
			Waypoints.Clear();
			foreach (var meshpath in Mesh)
			{
				var mp = meshpath.Value;
				mp.ClearPath();
				Allocator.DykstraMeshPath.Release(ref mp);
			}
			Mesh.Clear();
		}

		public void ConnectNeighbours(ChunkKeyMap<MeshNode> mesh)
		{
			foreach (var candidate in Neighbours)
			{
				// Neighbours already linked, for example by PathCandidate, are skipped, and a link
				// that exists only on the neighbour's side throws.
				if (Mesh.ContainsKey(candidate)) { continue; }
				MeshNode neighbor;
				if (!mesh.TryGetValue(candidate, out neighbor)) { continue; }
				if (neighbor.Mesh.ContainsKey(MeshKey)) { throw new Exception(); }
				// The cost is a straight estimate between tile centres, not a grid walk.
				var cost = PathFinder.ReallyHorriblePathCostEstimate(Position.ToTileCenterVector3D(), neighbor.Position.ToTileCenterVector3D());
				
				var pathA = Allocator.DykstraConnectionList.Allocate();
				pathA.EnsureCapacity(2);
				// Each direction gets its own two-point list, ordered neighbour-then-this here and
				// this-then-neighbour in pathB.
				pathA.Add(new Pair<DykstraGridPosition, bool>(neighbor.GridPosition, true));
				pathA.Add(new Pair<DykstraGridPosition, bool>(GridPosition, true));

				var path = Allocator.DykstraMeshPath.Allocate();
				path.Path = pathA;
				path.PathCost = cost;
				Mesh.Add(neighbor.MeshKey, path);
				
				var pathB = Allocator.DykstraConnectionList.Allocate();
				pathB.EnsureCapacity(2);
				pathB.Add(new Pair<DykstraGridPosition, bool>(GridPosition, true));
				pathB.Add(new Pair<DykstraGridPosition, bool>(neighbor.GridPosition, true));

				var pathReversed = Allocator.DykstraMeshPath.Allocate();
				pathReversed.Path = pathB;
				pathReversed.PathCost = cost;
				neighbor.Mesh.Add(MeshKey, pathReversed);
			}
		}
	}
	
	public class MeshPath
	{
		public int PathCost;
		public Lyst<Pair<DykstraGridPosition, bool>> Path;
		
		public void ClearPath()
		{
			// The list is emptied before it returns to the pool, so the next Allocate gets an
			// empty list.
			Path.Clear();
			Allocator.DykstraConnectionList.Release(ref Path);
		}
	}
	
	public class NeighbourWaypoint
	{
		public double Distance;
		public bool Direct;
		public Waypoint Via;
		public DykstraGridPosition Target;
		
		public NeighbourWaypoint(double distance, bool direct, Waypoint via, DykstraGridPosition target)
		{
			Distance = distance;
			Direct = direct;
			Via = via;
			Target = target;
		}
	}
	
	public class VillagerLogicDatabase
	{
		/// <summary>
		/// The dictionary is static, so every database instance shares it, and Deinitialize must
		/// run before another Initialize.
		/// </summary>
		public static readonly Dictionary<string, IVillagerEntityInstinct> VillagerInstincts  = new Dictionary<string, IVillagerEntityInstinct>();

		public void Initialize()
		{
			VillagerInstincts.AddAll(Loader.Instance<IVillagerEntityInstinct>().Select(x => new KeyValuePair<string, IVillagerEntityInstinct>(x.Kind(), x)));
			
			foreach (var kvp in VillagerInstincts)
			{
				// Instincts are checked for null after the whole set is loaded, and the message
				// names the kind of the first null entry found.
				if (kvp.Value == null) throw new NullReferenceException("Null IVillagerEntityInstinct for instinct: " + kvp.Key);
			}
		}

		public void Deinitialize()
		{
			VillagerInstincts.Clear();
		}

		public IVillagerEntityInstinct GetNoopInstinct()
		{
			// The Dictionary indexer throws KeyNotFoundException if no no-op instinct was loaded.
			return VillagerInstincts[""];
		}

		public IVillagerEntityInstinct GetInstinct(string instinct)
		{
			IVillagerEntityInstinct value;
			if (VillagerInstincts.TryGetValue(instinct, out value)) return value;
			
			// Unknown kinds are logged and answered with the no-op instinct instead of throwing.
			Logger.WriteLine("Failed to find IVillagerEntityInstinct: " + instinct);
			return GetNoopInstinct();
		}
	}
}
