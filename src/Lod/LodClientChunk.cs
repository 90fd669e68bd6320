/*
 * Client-side copy of a chunk's mesh, rendered with a per-chunk matrix. Uncompress replaces
 * Drawable with a newly decoded one and keeps the previous one as OldDrawable. Render keeps
 * drawing the old mesh until the new one reports it is prepared, so a chunk does not vanish while
 * its replacement loads. PrepareCleanup and Dispose hand off or release both drawables.
 */
using System.Collections.Generic;
using Plukit.Base;
using Dornenor.Draw;

namespace Dornenor.Lod {

	public sealed class LodClientChunk {
		public bool Empty;
		public VertexDrawable Drawable;
		public VertexDrawable OldDrawable;
		public LodChunkKey Key;
		public Vector3D RenderPosition;

		/// <summary>
		/// Points the instance at a key and clears Empty; existing drawables are left as they are.
		/// </summary>
		public void Bind(LodChunkKey key) {
			Key = key;
			RenderPosition = Key.Key.Vector3D();
			Empty = false;
		}

		/// <summary>
		/// Requires Drawable to be set. The matrix scales model space by 16 &lt;&lt; Depth (32 at
		/// depth 1), moves it by the render position relative to renderOrigin, and then applies
		/// worldMatrix.
		/// </summary>
		public void Render(DeviceContext context, Vector3D renderOrigin, ref Matrix4F worldMatrix) {
			float scale = 16 << this.Key.Depth;
			float resultX = (float)(this.RenderPosition.X - renderOrigin.X);
			float resultY = (float)(this.RenderPosition.Y - renderOrigin.Y);
			float resultZ = (float)(this.RenderPosition.Z - renderOrigin.Z);

			Matrix4F matrix;
			matrix.M11 = scale * worldMatrix.M11;
			matrix.M12 = scale * worldMatrix.M12;
			matrix.M13 = scale * worldMatrix.M13;
			matrix.M14 = scale * worldMatrix.M14;

			matrix.M21 = scale * worldMatrix.M21;
			matrix.M22 = scale * worldMatrix.M22;
			matrix.M23 = scale * worldMatrix.M23;
			matrix.M24 = scale * worldMatrix.M24;

			matrix.M31 = scale * worldMatrix.M31;
			matrix.M32 = scale * worldMatrix.M32;
			matrix.M33 = scale * worldMatrix.M33;
			matrix.M34 = scale * worldMatrix.M34;

			matrix.M41 = resultX * worldMatrix.M11
			                        + resultY * worldMatrix.M21
			                        + resultZ * worldMatrix.M31
			                        + worldMatrix.M41;

			// The Y row also gets 1 - (1 << Depth) added after the transform: 0 at depth 0, -1 at
			// depth 1, -3 at depth 2.
			matrix.M42 = resultX * worldMatrix.M12
			                        + resultY * worldMatrix.M22
			                        + resultZ * worldMatrix.M32
			                        + worldMatrix.M42 + (1 - (1 << Key.Depth));

			matrix.M43 = resultX * worldMatrix.M13
			                        + resultY * worldMatrix.M23
			                        + resultZ * worldMatrix.M33
			                        + worldMatrix.M43;

			matrix.M44 = resultX * worldMatrix.M14
			                        + resultY * worldMatrix.M24
			                        + resultZ * worldMatrix.M34
			                        + worldMatrix.M44;

			// While an old mesh exists, the new one takes over once RenderPrepare returns true or
			// the old one is not ready; otherwise the old mesh is drawn this frame.
			if (this.OldDrawable != null) {
				if (this.Drawable.RenderPrepare(context) || !this.OldDrawable.ReadyToRender()) {
					VertexDrawable.Release(ref this.OldDrawable);
					this.Drawable.Render(context, ref matrix);
				} else {
					this.OldDrawable.Render(context, ref matrix);
				}

			} else {
				this.Drawable.Render(context, ref matrix);
			}
		}

		/// <summary>
		/// A current drawable becomes OldDrawable, releasing any older one; zero length releases it
		/// too and marks the chunk empty. On a decode failure the chunk is marked empty and the old
		/// mesh remains.
		/// </summary>
		public void Uncompress(byte[] compressedData, int offset, int length) {
			lock (this) {
				if (this.Drawable != null) {
					if (this.OldDrawable != null) {
						VertexDrawable.Release(ref this.OldDrawable);
					}
					this.OldDrawable = this.Drawable;
					this.Drawable = null;
				}

				if (length == 0) {
					if (this.OldDrawable != null) {
						VertexDrawable.Release(ref this.OldDrawable);
					}

					this.Empty = true;
					return;
				}

				try {
					this.Drawable = VertexDrawable.InstanceFromCompressedStream(compressedData, offset, length);
					this.Drawable.MoveToGpu = true;
					// Dynamic handling is skipped above depth 1 and whenever GPU resources report
					// busy.
					this.Drawable.SkipDynamic = Key.Depth > 1 || ClientContext.GpuResources.Busy();

				} catch (System.Exception e) {
					Logger.LogException("Corrupted data for lodchunk: " + this.Key, e);
					this.Empty = true;
				}
			}
		}

		public void Dispose() {
			if (this.Drawable != null) {
				VertexDrawable.Release(ref this.Drawable);
			}
			if (this.OldDrawable != null) {
				VertexDrawable.Release(ref this.OldDrawable);
			}
		}

		/// <summary>
		/// Drops only the fallback mesh; Drawable is kept.
		/// </summary>
		public void SuspendDrawing() {
			if (this.OldDrawable != null) {
				VertexDrawable.Release(ref this.OldDrawable);
			}
		}

		/// <summary>
		/// Moves both drawables into the queue and nulls them, so a later Dispose releases nothing.
		/// </summary>
		public void PrepareCleanup(Queue<VertexDrawable> drawableReleaseQueue) {
			if (this.Drawable != null) {
				drawableReleaseQueue.Enqueue(this.Drawable);
				this.Drawable = null;
			}
			if (this.OldDrawable != null) {
				drawableReleaseQueue.Enqueue(this.OldDrawable);
				this.OldDrawable = null;
			}
		}
	}
}
