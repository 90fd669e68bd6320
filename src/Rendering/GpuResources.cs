/*
 * Owns GPU buffer allocation and tracks how far the GPU has got through submitted frames.
 * StartOfFrame issues one empty occlusion query per frame and counts completed ones to advance
 * CommitedFrameIndex. If queries fail or more than 120 pile up, it stops using them and assumes
 * one frame of lag. Busy combines that lag with bytes moved over two frames and the vertex
 * manager's own state. Voxel vertex allocations go through VertexManager, which StartOfFrame and
 * BeforePresent also advance; long-lived vertex buffers and index buffers are created here
 * directly and disposed through the release methods.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Plukit.Base;
using Dornenor.Draw;
using Dornenor.Logic;
using Dornenor.Rendering.VertexStorage;
using Dornenor.Trace;

namespace Dornenor.Rendering {
    public sealed class GpuResources : IDisposable {
        public static int AllocationIdSource;

        /// <summary>
        /// CurrentFrameIndex counts StartOfFrame calls; CommitedFrameIndex counts frames whose sync
        /// query has completed, so their difference is how many frames the GPU is behind.
        /// </summary>
        public int CurrentFrameIndex;
        public int CommitedFrameIndex;

        /// <summary>
        /// Rolled each StartOfFrame: this frame's total moves to the previous slot and restarts at
        /// zero, so Busy sees at most two frames of traffic.
        /// </summary>
        public int BytesMovedPreviousFrame = 0;
        public int BytesMovedThisFrame = 0;

        private readonly VertexManager _vertexManager;

        /// <summary>
        /// Set after a query failure or overflow; cleared when the device context is refreshed.
        /// </summary>
        private bool _disableOcclusionQueries;
        private int _contextRevision;
        /// <summary>
        /// Issued queries wait here oldest first; completed ones move to _freeSyncQueries for
        /// reuse.
        /// </summary>
        private readonly Queue<OcclusionQuery> _frameSyncQueries = new Queue<OcclusionQuery>();
        private readonly Queue<OcclusionQuery> _freeSyncQueries = new Queue<OcclusionQuery>();

        public GpuResources() {
            _vertexManager = new VertexManager();
        }

        public void Dispose() {
        }

        /// <summary>
        /// Disposes the buffer immediately; buffers from CreateIndexBuffer can be released here.
        /// </summary>
        public void Release(IndexBuffer indicesBuffer) {
            indicesBuffer.Dispose();
        }

        /// <summary>
        /// Busy when more than 500000 bytes moved over this and the previous frame, more than 5
        /// frames are uncommitted, or the vertex manager is busy. For example, 300000 plus 250000
        /// bytes counts as busy even with no frame lag.
        /// </summary>
        public bool Busy() {
            return
                !(
                BytesMovedPreviousFrame + BytesMovedThisFrame <= 500000 &&
                CurrentFrameIndex - CommitedFrameIndex <= 5) ||
                _vertexManager.Busy();
        }

        public void StartOfFrame(DeviceContext context, GraphicsDevice graphicsDevice, GameTime gameTime) {
            BytesMovedPreviousFrame = BytesMovedThisFrame;
            BytesMovedThisFrame = 0;

            using (TraceScope scope = new TraceScope(TraceKeys.GpuResources_StartOfFrame)) {
                using (TraceScope scope2 = new TraceScope(TraceKeys.GpuResources_FrameQuery)) {
                    // A refreshed context invalidates every query, so all are disposed, the
                    // committed index catches up with the current one and queries are tried again.
                    if (context.CheckContextRefresh(ref _contextRevision)) {
                        while (_frameSyncQueries.Count > 0) {
                            _frameSyncQueries.Dequeue().Dispose();
                        }
                        while (_freeSyncQueries.Count > 0) {
                            _freeSyncQueries.Dequeue().Dispose();
                        }
                        CommitedFrameIndex = CurrentFrameIndex;
                        _disableOcclusionQueries = false;
                    }

                    CurrentFrameIndex++;

                    if (!_disableOcclusionQueries) {
                        try {
                            // Only the front of the queue is checked, stopping at the first
                            // incomplete query, so frames commit in issue order. With current 10,
                            // committed 7 and the front two complete, committed becomes 9.
                            while (true) {
                                if (_frameSyncQueries.Count == 0) {
                                    break;
                                }
                                if (!_frameSyncQueries.Peek().IsComplete) {
                                    break;
                                }
                                _freeSyncQueries.Enqueue(_frameSyncQueries.Dequeue());
                                ++CommitedFrameIndex;
                            }

                            if (_freeSyncQueries.Count == 0) {
                                _freeSyncQueries.Enqueue(new OcclusionQuery(graphicsDevice));
                            }

                            // An empty Begin/End query marks the end of this frame's commands;
                            // once it completes, the GPU has passed that point.
                            OcclusionQuery query = _freeSyncQueries.Dequeue();
                            query.Begin();
                            query.End();
                            _frameSyncQueries.Enqueue(query);
                        } catch (Exception e) {
                            Logger.LogException("Unexpected failure in frame sync occlusion queries", e);
                            _disableOcclusionQueries = true;
                        }

                        // More than 120 outstanding queries turns queries off and logs the
                        // failure.
                        if (_frameSyncQueries.Count > 120) {
                            Logger.WriteLine("Failed to acquire commited frame horizon using framequeries, 120 uncommited queries found.");
                            _disableOcclusionQueries = true;
                        }

                        // Once disabled, every query is disposed at once, free or pending.
                        if (_disableOcclusionQueries) {
                            while (_frameSyncQueries.Count > 0) {
                                _frameSyncQueries.Dequeue().Dispose();
                            }
                            while (_freeSyncQueries.Count > 0) {
                                _freeSyncQueries.Dequeue().Dispose();
                            }
                        }
                    }

                    // Without queries, the GPU is taken to be exactly one frame behind.
                    if (_disableOcclusionQueries) {
                        CommitedFrameIndex = CurrentFrameIndex - 1;
                    }
                }

                // The vertex manager starts its frame after the frame horizon is updated.
                _vertexManager.StartOfFrame(graphicsDevice);
            }
        }

        public void BeforePresent(GraphicsDevice graphicsDevice) {
            using (TraceScope scope = new TraceScope(TraceKeys.GpuResources_BeforePresent)) {
                _vertexManager.BeforePresent(graphicsDevice);
            }
        }

        public void EndOfFrame(GameTime gameTime) {
            using (TraceScope scope = new TraceScope(TraceKeys.GpuResources)) {
            }
        }

        /// <summary>
        /// Each allocation overload passes straight to the vertex manager inside a trace scope. The
        /// SkipDynamic variants use its AllocateSkipDynamic path, and compact vertices carry
        /// lighting and emissive colours with them.
        /// </summary>
        public VertexReference Allocate(GraphicsDevice graphicsDevice, VoxelVertex[] data, int offset, int count) {
            using (TraceScope scope = new TraceScope(TraceKeys.GpuResources)) {
                return _vertexManager.Allocate(graphicsDevice, data, offset, count);
            }
        }
        public VertexReference Allocate(GraphicsDevice graphicsDevice, CompactVoxelVertex[] data, int offset, int count, RootedColor lighting, RootedColor emissive) {
            using (TraceScope scope = new TraceScope(TraceKeys.GpuResources)) {
                return _vertexManager.Allocate(graphicsDevice, data, offset, count, lighting, emissive);
            }
        }
        public VertexReference AllocateSkipDynamic(GraphicsDevice graphicsDevice, VoxelVertex[] data, int offset, int count) {
            using (TraceScope scope = new TraceScope(TraceKeys.GpuResources)) {
                return _vertexManager.AllocateSkipDynamic(graphicsDevice, data, offset, count);
            }
        }
        public VertexReference AllocateSkipDynamic(GraphicsDevice graphicsDevice, CompactVoxelVertex[] data, int offset, int count, RootedColor lighting, RootedColor emissive) {
            using (TraceScope scope = new TraceScope(TraceKeys.GpuResources)) {
                return _vertexManager.AllocateSkipDynamic(graphicsDevice, data, offset, count, lighting, emissive);
            }
        }
        public void Release(ref VertexReference vertexReference) {
            _vertexManager.Release(ref vertexReference);
        }
        public bool HighMemoryWarning() {
            return _vertexManager.HighMemoryWarning();
        }

        /// <summary>
        /// The array is pinned and sizeof(TextureVertex) * verticesCount bytes are copied from its
        /// start with Discard. verticesCount must not exceed data.Length, since the copy length
        /// comes from the count alone. The buffer comes from LongLivedVertexBufferBuilder rather
        /// than the vertex manager and is freed by TextureRelease.
        /// </summary>
        public VertexBuffer CreateTextureVertexBuffer(GraphicsDevice graphicsDevice, TextureVertex[] data, int verticesCount) {
            using (TraceScope scope = new TraceScope(TraceKeys.GpuResources)) {
                VertexBuffer vertexBuffer = LongLivedVertexBufferBuilder.Create(graphicsDevice, TextureVertex.VertexDeclaration, (uint)verticesCount);
                unsafe {
                    fixed (void* vertexBufferData = data) {
                        vertexBuffer.SetDataPointerEXT(0, (IntPtr)vertexBufferData, sizeof(TextureVertex) * verticesCount, SetDataOptions.Discard);
                    }
                }
                return vertexBuffer;
            }
        }
        /// <summary>
        /// Same as CreateTextureVertexBuffer for VoxelVertex data; the buffer is freed by
        /// VoxelVertexRelease.
        /// </summary>
        public VertexBuffer CreateVoxelVertexBuffer(GraphicsDevice graphicsDevice, VoxelVertex[] data, int verticesCount) {
            using (TraceScope scope = new TraceScope(TraceKeys.GpuResources)) {
                VertexBuffer vertexBuffer = LongLivedVertexBufferBuilder.Create(graphicsDevice, VoxelVertex.VertexDeclaration, (uint)verticesCount);
                unsafe {
                    fixed (void* vertexBufferData = data) {
                        vertexBuffer.SetDataPointerEXT(0, (IntPtr)vertexBufferData, sizeof(VoxelVertex) * verticesCount, SetDataOptions.Discard);
                    }
                }
                return vertexBuffer;
            }
        }

        public void TextureRelease(VertexBuffer vertexBuffer) {
            using (TraceScope scope = new TraceScope(TraceKeys.GpuResources)) {
                vertexBuffer.Dispose();
            }
        }

        public void VoxelVertexRelease(VertexBuffer vertexBuffer) {
            using (TraceScope scope = new TraceScope(TraceKeys.GpuResources)) {
                vertexBuffer.Dispose();
            }
        }


        public void Cleanup(bool critical) {
        }

        /// <summary>
        /// Creates a write-only index buffer of 32-bit ints. Any failure is rethrown as an
        /// AggregateException carrying indicesCount, so the log shows the requested size.
        /// </summary>
        public IndexBuffer CreateIndexBuffer(GraphicsDevice graphicsDevice, int indicesCount) {
            try {
                using (TraceScope scope = new TraceScope(TraceKeys.GpuResources)) {
                    return new IndexBuffer(graphicsDevice, typeof(int), indicesCount, BufferUsage.WriteOnly);
                }
            } catch (Exception e) {
                throw new AggregateException("Failed to allocate index buffer. indicesCount:" + indicesCount, e);
            }
        }
    }
}
