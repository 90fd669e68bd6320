/*
 * Keeps the client chunks of one level-of-detail depth and draws the subset listed as drawn.
 * _storage holds the chunks received for the depth and _drawn the ones to render; AddLodChunk and
 * DeleteLodChunk update them and set the invalidation flags. Draw rebuilds a distance-sorted array
 * of non-empty drawn chunks whenever DrawnInvalidated is set. It then takes per-render-mode
 * visibility flags from ApplyFrustum, which recomputes them only when the frustum matrix changed
 * or the array was rebuilt. LodLevelSorter orders chunks by squared distance from the render
 * origin to their centers.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Plukit.Base;
using Dornenor.Collections;
using Dornenor.Draw;
using Dornenor.Rendering;

namespace Dornenor.Lod {
	internal sealed class LodLevel {

		private readonly int _depth;
		public readonly LodChunkKeyMap<LodClientChunk> _storage = new LodChunkKeyMap<LodClientChunk>(4096);
		public readonly LodChunkKeyMap<LodClientChunk> _drawn = new LodChunkKeyMap<LodClientChunk>(4096);

		public bool DrawnInvalidated = true;
		public bool StorageInvalidated = true;

		private readonly LodLevelSorter _sorter = new LodLevelSorter();
		/// <summary>
		/// _drawnCache, _inview, _shadowInview, _insideInview and _drawCenter share one capacity
		/// and one index: entry i of each refers to the i-th chunk in sorted order.
		/// </summary>
		private LodClientChunk[] _drawnCache;
		/// <summary>
		/// Number of valid entries in _drawnCache; after a rebuild it counts only the non-empty
		/// chunks.
		/// </summary>
		private int _drawnCacheLength;

		private Vector3D[] _drawCenter;

		private Matrix _frustumMatrix;
		/// <summary>
		/// Each render mode has its own matrix, stale flag and result array, so alternating modes
		/// keep their own cached visibility.
		/// </summary>
		private bool _frustumStale;
		private bool[] _inview;

		private Matrix _shadowFrustumMatrix;
		private bool _shadowFrustumStale;
		private bool[] _shadowInview;

		private Matrix _insideFrustumMatrix;
		private bool _insideFrustumStale;
		private bool[] _insideInview;

		public LodLevel(int depth) {
			this._depth = depth;
		}

		public void Draw(DeviceContext context, Vector3D renderOrigin, BoundingFrustum frustum, ref Matrix4F matrix, RenderMode renderMode) {
			if (this.DrawnInvalidated) {
				// Arrays grow to 1.2 times the drawn count with a floor of 1024, so 2000 drawn
				// chunks give 2400 slots. Otherwise, slots past the new count are nulled so
				// removed chunks are no longer referenced.
				if (this._drawnCache == null || this._drawnCache.Length < this._drawn.Count) {
					this._drawnCacheLength = this._drawn.Count;
					int newCacheSize = (int)(this._drawnCacheLength * 1.2);

					if (newCacheSize < 1024) {
						newCacheSize = 1024;
					}

					this._drawnCache = new LodClientChunk[newCacheSize];
					this._inview = new bool[newCacheSize];
					this._shadowInview = new bool[newCacheSize];
					this._insideInview = new bool[newCacheSize];
					this._drawCenter = new Vector3D[newCacheSize];
				} else {
					for (int i = this._drawn.Count; i < this._drawnCacheLength; i++) {
						this._drawnCache[i] = null;
					}

					this._drawnCacheLength = this._drawn.Count;
				}

				int index = 0;
				foreach (var pair in this._drawn) {
					this._drawnCache[index++] = pair.Value;
				}

				this._sorter.SetCenter(renderOrigin);
				// Sorts nearest first by center distance from renderOrigin, which also sets the
				// draw order.
				Array.Sort(this._drawnCache,0, this._drawnCacheLength, this._sorter);

				this.DrawnInvalidated = false;

				// Compacts non-empty chunks to the front in sorted order and records their centers
				// for the frustum test.
				int offset = 0;
				for (int i = 0; i < this._drawnCacheLength; i++) {
					LodClientChunk chunk = this._drawnCache[i];
					if (!chunk.Empty) {
						if (offset != i) {
							this._drawnCache[offset] = chunk;
						}

						this._drawCenter[offset] = chunk.Key.Center;
						offset++;
					}
				}

				this._drawnCacheLength = offset;

				// The rebuilt indices no longer match the cached flags, so every mode must
				// recompute.
				this._frustumStale = true;
				this._shadowFrustumStale = true;
				this._insideFrustumStale = true;
			}

			bool[] inview = ApplyFrustum(renderOrigin, frustum, renderMode);

			// Higher depth -> lower Z -> more in foreground.
			// Use zbias to ensure higher depths isn't overwritten by lower ones.
			context.SetShaderValue("xZBias", 0.0001f * (this._depth + 5));

			// Chunks are drawn nearest first, at z bias 0.0001 * (depth + 5), for example 0.0005
			// at depth 0.
			for (int i = 0; i < this._drawnCacheLength; i++) {
				if (inview[i]) {
					this._drawnCache[i].Render(context, renderOrigin, ref matrix);
				}
			}
		}

		/// <summary>
		/// Returns the mode's cached flags when its matrix is unchanged and not stale; otherwise it
		/// overwrites that array in place. Any other render mode throws.
		/// </summary>
		private unsafe bool[] ApplyFrustum(Vector3D renderOrigin, BoundingFrustum frustum, RenderMode renderMode) {
			bool[] result;

			if (renderMode == RenderMode.Shadow) {
				if (frustum.Matrix == this._shadowFrustumMatrix && !this._shadowFrustumStale) {
					return this._shadowInview;
				}
				this._shadowFrustumMatrix = frustum.Matrix;
				result =this._shadowInview;
				this._shadowFrustumStale = false;

			} else if (renderMode == RenderMode.Normal) {
				if (frustum.Matrix == this._frustumMatrix && !this._frustumStale) {
					return this._inview;
				}
				this._frustumMatrix = frustum.Matrix;
				result = this._inview;
				this._frustumStale = false;

			} else if (renderMode == RenderMode.Inside) {
				if (frustum.Matrix == this._insideFrustumMatrix && !this._insideFrustumStale) {
					return this._insideInview;
				}
				this._insideFrustumMatrix = frustum.Matrix;
				result = this._insideInview;
				this._insideFrustumStale = false;

			} else {
				throw new Exception();
			}

			// Flags are computed over the whole array capacity; Draw reads only the first
			// _drawnCacheLength of them.
			int count = this._drawnCache.Length;

			double nearNx = frustum.Near.Normal.X;
			double nearNy = frustum.Near.Normal.Y;
			double nearNz = frustum.Near.Normal.Z;
			double nearD = frustum.Near.D;
			double bottomNx = frustum.Bottom.Normal.X;
			double bottomNy = frustum.Bottom.Normal.Y;
			double bottomNz = frustum.Bottom.Normal.Z;
			double bottomD = frustum.Bottom.D;
			double topNx = frustum.Top.Normal.X;
			double topNy = frustum.Top.Normal.Y;
			double topNz = frustum.Top.Normal.Z;
			double topD = frustum.Top.D;
			double leftNx = frustum.Left.Normal.X;
			double leftNy = frustum.Left.Normal.Y;
			double leftNz = frustum.Left.Normal.Z;
			double leftD = frustum.Left.D;
			double rightNx = frustum.Right.Normal.X;
			double rightNy = frustum.Right.Normal.Y;
			double rightNz = frustum.Right.Normal.Z;
			double rightD = frustum.Right.D;

			int sideLength = 1 << this._depth + 2 + 3;
			double halfSideLength = sideLength / 2.0;

			// The planes are loosened by halfSide * 1.7321 * 3, about 83 units at depth 0 (half
			// side 16), so a chunk whose center is just outside a plane still counts as in view.
			// The far plane is not tested.
			double extensionForDistanceCheck = halfSideLength * 1.7321 * 2 * 1.5; // Squared sum of xyz sides, plus some slack.
			double nearDExt = extensionForDistanceCheck - nearD;
			double bottomDExt = extensionForDistanceCheck - bottomD;
			double topDExt = extensionForDistanceCheck - topD;
			double leftDExt = extensionForDistanceCheck - leftD;
			double rightDExt = extensionForDistanceCheck - rightD;

			// Squared side length, the radius for the near cull below; at depth 3 the side is 256.
			double safeDistance2 = sideLength * sideLength;

			double renderOriginX = renderOrigin.X;
			double renderOriginY = renderOrigin.Y;
			double renderOriginZ = renderOrigin.Z;

			// Pins the center and result arrays so the loops index them through pointers.
			fixed(Vector3D* drawCenter = this._drawCenter) {
				fixed (bool* inview = result) {
					for (int i = 0; i < count; i++) {
						Vector3D c = drawCenter[i];
						double dx = c.X - renderOriginX;
						double dy = c.Y - renderOriginY;
						double dz = c.Z - renderOriginZ;

						// For each plane, the normal dotted with the center's offset from
						// renderOrigin must not exceed the extension minus the plane's D.
						inview[i] =
							  nearNx * dx + nearNy * dy + nearNz * dz <= nearDExt // Near-clip, +ext
							&& leftNx * dx + leftNy * dy + leftNz * dz <= leftDExt // Left, +ext
							&& rightNx * dx + rightNy * dy + rightNz * dz <= rightDExt // Right, +ext
							&& bottomNx * dx + bottomNy * dy + bottomNz * dz <= bottomDExt // Bottom, +ext
							&& topNx * dx + topNy * dy + topNz * dz <= topDExt; // Top, +ext
					}

					// Only above depth 2. The origin's offset from the box corner is clamped to
					// [0, side] on each axis to find the nearest box point; at depth 3 an origin
					// inside the box gives distance 0 < 256 and hides the chunk.
					if (this._depth > 2) {
						for (int i = 0; i < count; i++) {
							if (inview[i]) {
								// Chunks closer than one full side length to the nearest point of the chunk are culled.

								Vector3D c = drawCenter[i];
								double minX = c.X - halfSideLength;
								double minY = c.Y - halfSideLength;
								double minZ = c.Z - halfSideLength;

								double dx = renderOriginX - minX;
								double dy = renderOriginY - minY;
								double dz = renderOriginZ - minZ;
								if (dx < 0) dx = 0; else if (dx > sideLength) dx = sideLength;
								if (dy < 0) dy = 0; else if (dy > sideLength) dy = sideLength;
								if (dz < 0) dz = 0; else if (dz > sideLength) dz = sideLength;
								dx = minX + dx - renderOriginX;
								dy = minY + dy - renderOriginY;
								dz = minZ + dz - renderOriginZ;

								if (dx*dx + dy*dy + dz*dz < safeDistance2) {
									inview[i] = false;
								}
							}
						}
					}
				}
			}

			return result;
		}

		/// <summary>
		/// Unknown keys are ignored. The drawables go to the release queue, the chunk returns to
		/// the allocator, and both flags are set.
		/// </summary>
		public void DeleteLodChunk(LodChunkKey lodKey, Queue<VertexDrawable> drawableReleaseQueue) {
			LodClientChunk existingChunk;
			if (this._storage.TryGetValue(lodKey, out existingChunk)) {
				this._storage.Remove(lodKey);
				this._drawn.Remove(lodKey);
				existingChunk.PrepareCleanup(drawableReleaseQueue);
				existingChunk.Dispose();
				Allocator.LodClientChunk.Release(ref existingChunk);

				this.DrawnInvalidated = true;
				this.StorageInvalidated = true;
			}
		}

		/// <summary>
		/// Replacing a chunk keeps one ready mesh from it: its OldDrawable if the current one is
		/// not ready but the old one is, else its Drawable if ready. If the key was drawn and the
		/// new chunk is non-empty, that mesh becomes the new chunk's OldDrawable, so Render shows
		/// it until the new mesh is prepared; otherwise it joins the release queue.
		/// </summary>
		public void AddLodChunk(LodChunkKey lodKey, LodClientChunk lodChunk, Queue<VertexDrawable> drawableReleaseQueue) {
			LodClientChunk chunk;
			if (this._storage.TryGetValue(lodKey, out chunk)) {
				VertexDrawable swapDrawable = null;
				if (chunk.OldDrawable != null && (!chunk.Drawable.ReadyToRender() && chunk.OldDrawable.ReadyToRender())) {
					swapDrawable = chunk.OldDrawable;
					chunk.OldDrawable = null;
				} else if (chunk.Drawable != null && chunk.Drawable.ReadyToRender()) {
					swapDrawable = chunk.Drawable;
					chunk.Drawable = null;
				}
				chunk.PrepareCleanup(drawableReleaseQueue);
				chunk.Dispose();
				Allocator.LodClientChunk.Release(ref chunk);

				this._storage[lodKey] = lodChunk;
				if (this._drawn.ContainsKey(lodKey)) {
					this._drawn.Remove(lodKey);
					if (!lodChunk.Empty) {
						this._drawn.Add(lodKey, lodChunk);
						lodChunk.OldDrawable = swapDrawable;
						swapDrawable = null;
					}
					this.DrawnInvalidated = true;
				}

				if (swapDrawable != null) {
					drawableReleaseQueue.Enqueue(swapDrawable);
				}

			} else {
				// A new key enters storage only; it is not added to _drawn here.
				this._storage.Add(lodKey, lodChunk);
			}

			this.StorageInvalidated = true;
		}

		/// <summary>
		/// Unlike DeleteLodChunk, this releases drawables directly through Dispose instead of
		/// queueing them. Nulling the arrays makes the next Draw reallocate them.
		/// </summary>
		public void Reset() {
			foreach (KeyValuePair<LodChunkKey, LodClientChunk> pair in this._storage) {
				LodClientChunk chunk = pair.Value;
				chunk.Dispose();
				Allocator.LodClientChunk.Release(ref chunk);
			}

			this._storage.Clear();

			this._drawCenter = null;
			this._drawn.Clear();
			this._drawnCache = null;
			this._drawnCacheLength = 0;
			this.DrawnInvalidated = true;

			this._frustumStale = true;
			this._shadowFrustumStale = true;
			this._insideFrustumStale = true;
			this._inview = null;
			this._shadowInview = null;
			this._insideInview = null;

			StorageInvalidated = true;
		}
	}

	/// <summary>
	/// Compares squared distances from the center last given to SetCenter, so results are
	/// consistent only within one sort; equal distances compare as 0.
	/// </summary>
	internal class LodLevelSorter : IComparer<LodClientChunk> {
		private Vector3D _center;

		public void SetCenter(Vector3D center) {
			this._center = center;
		}

		public int Compare(LodClientChunk x, LodClientChunk y) {
			Vector3D xv = x.Key.Center;
			xv.X -= this._center.X;
			xv.Y -= this._center.Y;
			xv.Z -= this._center.Z;

			double xd = xv.X * xv.X + xv.Y * xv.Y + xv.Z * xv.Z;

			Vector3D yv = y.Key.Center;
			yv.X -= this._center.X;
			yv.Y -= this._center.Y;
			yv.Z -= this._center.Z;

			double yd = yv.X * yv.X + yv.Y * yv.Y + yv.Z * yv.Z;

			if(xd < yd) {
				return -1;
			}
			if(xd > yd) {
				return 1;
			}
			return 0;
		}
	}
}
