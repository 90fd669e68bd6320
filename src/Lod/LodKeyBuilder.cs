/*
 * Builds an ordered list of LOD keys around center, with cell corner in X, Y, Z and depth in W.
 * Depth 3 takes a flattened neighbourhood of cells. Each lower depth takes the same neighbourhood,
 * snaps it to parent cells one level up and emits all eight children of each parent. The keys are
 * then split into eight octants by position relative to center, each octant is sorted with
 * _sorter, and the octants are interleaved round-robin in _order. The scratch sets and lists are
 * shared and cleared at the end of each call, so calls must not overlap.
 */
using System;
using Plukit.Base;
using Dornenor.Collections;

namespace Dornenor.Lod {
	class LodKeyBuilder {
		public const int LevelOffset = 2;

		const int TopDepth = 3;
		const int BasicSectorShift = 3;

		readonly int[] _keysIndices;
		readonly Vector4ISet _unsorted;
		readonly Vector4ISet _batch;
		readonly Wrapper<Lyst<Pair<Vector4I, Int64>>>[] _sectors;
		readonly BuildKeySorter _sorter;
		readonly int[] _order;

		[AllowArrayCovariance]
		public LodKeyBuilder() {
			// Offsets −7..7 by growing magnitude, alternating sign.
			_keysIndices = new int[] { 0, 1, -1, 2, -2, 3, -3, 4, -4, 5, -5, 6, -6, 7, -7 };

			_unsorted = new Vector4ISet();
			_unsorted.EnsureCapacity(1024 * 16);
			_batch = new Vector4ISet();
			_batch.EnsureCapacity(1024 * 16);
			_sectors = new Wrapper<Lyst<Pair<Vector4I, Int64>>>[8];
			for(var i = 0; i < _sectors.Length; i++) _sectors[i] = new Wrapper<Lyst<Pair<Vector4I, Int64>>>(new Lyst<Pair<Vector4I, Int64>>(_unsorted.Count));
			_sorter = new BuildKeySorter();
			// Visiting order of octants by DirectionalSector bits.
			_order = new int[] { 0, 3, 5, 6, 1, 2, 4, 7 };
		}

		public void BuildKeys(Vector3I center, Lyst<Vector4I> result) {
			for(var i = TopDepth; i >= 0; i--) {
				if(i == TopDepth) {
					foreach(var y in _keysIndices) {
						foreach(var x in _keysIndices) {
							foreach(var z in _keysIndices) {
								const int yw = 3;
								// Y is weighted by 3, so the neighbourhood is flatter vertically.
								// With x=z=0, y reaches ±4 (48 ≤ 64) but not ±5 (75); x=7, z=4
								// gives 65 and is dropped.
								var d = z * z + x * x + y * y * yw;
								if(d > 64) {
									continue;
								}
								var cx = center.X;
								var cy = center.Y;
								var cz = center.Z;
								// Cell size is 2^(i+5); at depth 3 that is 256. The arithmetic
								// shift floors negatives, so −1 becomes cell −256. The z offset
								// goes to X and x to Z; both range over the same values with equal
								// weight, so the set of cells is unchanged.
								cx >>= i + BasicSectorShift + LevelOffset;
								cy >>= i + BasicSectorShift + LevelOffset;
								cz >>= i + BasicSectorShift + LevelOffset;
								cx += z;
								cy += y;
								cz += x;
								cx <<= i + BasicSectorShift + LevelOffset;
								cy <<= i + BasicSectorShift + LevelOffset;
								cz <<= i + BasicSectorShift + LevelOffset;
								_unsorted.Add(new Vector4I(cx, cy, cz, i));
							}
						}
					}
				} else {
					foreach(var y in _keysIndices) {
						foreach(var x in _keysIndices) {
							foreach(var z in _keysIndices) {
								const int yw = 3;
								var d = z * z + x * x + y * y * yw;
								if(d > 64) {
									continue;
								}
								var cx = center.X;
								var cy = center.Y;
								var cz = center.Z;
								cx >>= i + BasicSectorShift + LevelOffset;
								cy >>= i + BasicSectorShift + LevelOffset;
								cz >>= i + BasicSectorShift + LevelOffset;
								cx += z;
								cy += y;
								cz += x;
								cx <<= i + BasicSectorShift + LevelOffset;
								cy <<= i + BasicSectorShift + LevelOffset;
								cz <<= i + BasicSectorShift + LevelOffset;
								// Snaps to the parent cell of size 2^(i+6) at depth i+1. _batch
								// merges parents reached from several cells.
								var parentShift = i + 1 + BasicSectorShift + LevelOffset;
								cx >>= parentShift;
								cx <<= parentShift;
								cy >>= parentShift;
								cy <<= parentShift;
								cz >>= parentShift;
								cz <<= parentShift;
								_batch.Add(new Vector4I(cx, cy, cz, i + 1));
							}
						}
					}
					// Expands each parent into its 2×2×2 children. At depth 0, c=5, so a parent at
					// X=64 gives children at X 64 and 96, covering whole parents beyond the
					// neighbourhood.
					foreach(var v4 in _batch) {
						const int hn = 1;
						var depth = v4.W - 1;
						var c = depth + BasicSectorShift + LevelOffset;
						for(var y = 0; y <= hn; y++) {
							for(var x = 0; x <= hn; x++) {
								for(var z = 0; z <= hn; z++) {
									var nx = v4.X;
									var ny = v4.Y;
									var nz = v4.Z;
									nx += z << c;
									ny += y << c;
									nz += x << c;
									_unsorted.Add(new Vector4I(nx, ny, nz, depth));
								}
							}
						}
					}
					_batch.Clear();
				}
			}
			foreach(var v4 in _unsorted) {
				// BuildComparer turns each key into a Pair<Vector4I, Int64> relative to center,
				// and UnbuildComparer turns it back.
				_sectors[DirectionalSector(v4, center)].Value.Add(_sorter.BuildComparer(center, v4));
			}
			// Sorts only the filled Count of each backing array.
			for(var i = 0; i < _sectors.Length; i++) Array.Sort(_sectors[i].Value.Internal, 0, _sectors[i].Value.Count, _sorter);
			// Takes the j-th key from each octant in _order until every octant has run out.
			for(var j = 0; ; j++) {
				var anyKeys = false;
				foreach(var i in _order) {
					if(_sectors[i].Value.Count <= j) {
						continue;
					}
					anyKeys = true;
					result.Add(_sorter.UnbuildComparer(center, _sectors[i].Value.Internal[j]));
				}
				if(!anyKeys) {
					break;
				}
			}
			_unsorted.Clear();
			_batch.Clear();
			for(var i = 0; i < _sectors.Length; i++) _sectors[i].Value.ClearDontZero();
		}

		/// <summary>
		/// A bit is set for each axis where the cell corner is below center: 1 for X, 2 for Y, 4
		/// for Z.
		/// </summary>
		static int DirectionalSector(Vector4I v, Vector3I c) {
			var r = 0;
			if(v.X < c.X) {
				r |= 1;
			}
			if(v.Y < c.Y) {
				r |= 2;
			}
			if(v.Z < c.Z) {
				r |= 4;
			}
			return r;
		}
	}
}
