/*
 * Collects particles into pooled groups and draws each group as instanced cubes. A fixed pool of
 * groups sits on a spare stack. Register appends each particle to the newest group in the normal
 * or the inside-masked list, taking a spare when needed, and Update returns groups whose particles
 * have all expired. Times are floats relative to a Timestep epoch, and positions are relative to a
 * floating origin that Render re-bases, dropping all groups, when the camera moves far. The shared
 * cube and index buffers are created lazily in Render and discarded on a context refresh.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Plukit.Base;
using Dornenor.Core;
using Dornenor.Draw;
using Dornenor.Trace;

namespace Dornenor.Particles
{
    public sealed class ParticleManager
    {
        /// <summary>
        /// The Timestep that TimeCode measures from; it is set on first use and moved when the gap
        /// grows too large.
        /// </summary>
        private Timestep _epoch;
        private IndexBuffer _indexBuffer;
        /// <summary>
        /// World position that particle positions are expressed relative to; see
        /// PositionOriginDelta.
        /// </summary>
        private Vector3D _particleOrigin;
        private int _contextRevision;
        /// <summary>
        /// Set when Register finds no group; Update then evicts an active group so a spare exists
        /// afterwards.
        /// </summary>
        private bool _failedToRegisterParticle;
        /// <summary>
        /// Index data for one cube, shared by every group's draw call.
        /// </summary>
        private readonly int[] _indices;

        private readonly List<ParticleGroup> _groups = new List<ParticleGroup>();
        private readonly List<ParticleGroup> _insideMaskedGroups = new List<ParticleGroup>();
        /// <summary>
        /// Filled once in the constructor; groups then move between this pool and the two active
        /// lists, and no new group is created later.
        /// </summary>
        private readonly Stack<ParticleGroup> _spares = new Stack<ParticleGroup>();

        private VoxelVertex[] _cube;
        private VertexBuffer _cubeBuffer;

        public ParticleManager()
        {
            _indices = CubeDrawable.Indices();
            _cube = new CubeDrawable().Compile().CompileToVoxelVertexArray();
            for (var i = 0; i < Constants.ParticleGroups; i++)
                _spares.Push(new ParticleGroup());
        }

        /// <summary>
        /// Returns the step's distance from the epoch divided by 1,000,000; for example, a step
        /// 2,500,000 ticks after the epoch gives 2.5, and the very first call gives 0. When the
        /// offset falls outside ±10000, the epoch moves to this step for later calls, but this call
        /// still returns the offset from the old epoch.
        /// </summary>
        public float TimeCode(Timestep step)
        {
            if (_epoch.IsNull())
            {
                _epoch = step;
            }
            var delta = (step - _epoch) / 1000000.0;
            if (delta < -10000 || delta > 10000)
            {
                _epoch = step;
            }
            return (float)delta;
        }

        /// <summary>
        /// Gives the float offset of a world position from the current particle origin.
        /// </summary>
        public Vector3F PositionOriginDelta(Vector3D pos)
        {
            return (pos - _particleOrigin).ToVector3F();
        }

        public void Register(Particle particle, bool insideMasking)
        {
            // While particles are off, including after a device failure in Render, new particles
            // are silently dropped.
            if (!Constants.ShowParticles)
                return;
            var group = FindActiveGroup(particle, insideMasking);
            if (group != null)
            {
                group.Append(particle);
            }
            else
            {
                // No group and no spare could take it, so this particle is lost and the flag asks
                // Update to free a group.
                _failedToRegisterParticle = true;
            }
        }

        public void Update(Timestep step)
        {
            var now = TimeCode(step);
            // Iterates backwards so RemoveAt does not shift an unvisited group into the current
            // index.
            for (var i = _groups.Count - 1; i >= 0; i--)
            {
                // A group is recycled once its last particle has ended; for example, EndTime 12.0
                // with now 12.5 goes back to the pool.
                if (_groups[i].EndTime < now)
                {
                    var group = _groups[i];
                    _groups.RemoveAt(i);
                    _spares.Push(group);
                    group.Reset();
                }
            }

            for (var i = _insideMaskedGroups.Count - 1; i >= 0; i--)
            {
                if (_insideMaskedGroups[i].EndTime < now)
                {
                    var group = _insideMaskedGroups[i];
                    _insideMaskedGroups.RemoveAt(i);
                    _spares.Push(group);
                    group.Reset();
                }
            }

            // After a failed registration with an empty pool, the oldest inside-masked group is
            // evicted along with its still-live particles. The normal list gives up its oldest
            // group only if no inside-masked group was available.
            if (_failedToRegisterParticle && _spares.Count == 0 && _insideMaskedGroups.Count > 0)
            {
                var group = _insideMaskedGroups[0];
                _insideMaskedGroups.RemoveAt(0);
                _spares.Push(group);
                group.Reset();
            }

            if (_failedToRegisterParticle && _spares.Count == 0 && _groups.Count > 0)
            {
                var group = _groups[0];
                _groups.RemoveAt(0);
                _spares.Push(group);
                group.Reset();
            }
            
            // The flag covers only failures since the previous Update.
            _failedToRegisterParticle = false;
        }

        /// <summary>
        /// Returns every active group to the pool; used on a large origin jump and by Cleanup.
        /// </summary>
        private void ResetGroups()
        {
            for (var i = _groups.Count - 1; i >= 0; i--)
            {
                var group = _groups[i];
                _groups.RemoveAt(i);
                _spares.Push(group);
                group.Reset();
            }
            for (var i = _insideMaskedGroups.Count - 1; i >= 0; i--)
            {
                var group = _insideMaskedGroups[i];
                _insideMaskedGroups.RemoveAt(i);
                _spares.Push(group);
                group.Reset();
            }
        }

        public void Render(DeviceContext context, Matrix4F matrix, Vector3D renderOrigin, Timestep renderTimestep, bool shadowMap)
        {
            using (new TraceScope(TraceKeys.ParticleRenderer_Render))
            {
                if (!Constants.ShowParticles)
                    return;

                // After a context refresh the old shared buffers are disposed, so they are
                // recreated below for the new device.
                if (context.CheckContextRefresh(ref _contextRevision))
                {
                    if (_indexBuffer != null)
                    {
                        _indexBuffer.Dispose();
                        _indexBuffer = null;
                    }
                    
                    if (_cubeBuffer != null) 
                    {
                        _cubeBuffer.Dispose();
                        _cubeBuffer = null;
                    }
                }
                
                // With no groups, nothing depends on the origin, so it follows the render origin
                // at no cost.
                if (_groups.Count == 0 && _insideMaskedGroups.Count == 0)
                {
                    _particleOrigin = renderOrigin;
                    return;
                }
            
                // A move of more than 1000 units (squared length above 1,000,000) re-bases the
                // origin. Stored positions are relative to the old origin, so every group is
                // discarded.
                if ((renderOrigin - _particleOrigin).LengthSquared() > 1000*1000)
                {
                    _particleOrigin = renderOrigin;
                    ResetGroups();
                }

                // Prepare must run first: it uploads new particles and creates the VertexBuffers
                // arrays used below.
                foreach (var group in _groups) {
                    group.Prepare(context);
                }
            
                foreach (var group in _insideMaskedGroups) {
                    group.Prepare(context);
                }

                // The shared cube and index buffers are built only when there is something to
                // draw.
                if (_groups.Count > 0 || _insideMaskedGroups.Count > 0) {
                    
                    if (_cubeBuffer == null) {
                        _cubeBuffer = ClientContext.GpuResources.CreateVoxelVertexBuffer(context.Graphics.GraphicsDevice, _cube, _cube.Length);
                    }

                    if (_indexBuffer == null)
                    {
                        _indexBuffer = ClientContext.GpuResources.CreateIndexBuffer(context.Graphics.GraphicsDevice, _indices.Length);
                        _indexBuffer.SetData(_indices);
                    }
                }

                if (_groups.Count > 0)
                {
                    context.PushShader();
                    if(shadowMap) context.SetShader(context.GetShader("ShadowParticles"));
                    else context.SetShader(context.GetShader("Particles"));

                    // Current time on the same TimeCode clock as each particle's StartTime.
                    context.SetShaderValue("xParticleNow", TimeCode(renderTimestep));

                    context.PushRenderState();
                    try 
                    {
                        context.SetRasterizerState(CullMode.None);

                        // Particle positions are relative to _particleOrigin, so the matrix is
                        // shifted by that origin's offset from the render origin.
                        var pose = Matrix4F.CreateTranslationAndMultiply(_particleOrigin - renderOrigin, ref matrix);
                        context.PrepareToDraw(ref pose);

                        context.Graphics.GraphicsDevice.Indices = _indexBuffer;
                        
                        foreach (var group in _groups)
                        {
                            // A group with nothing uploaded may have no VertexBuffers array yet,
                            // so it is skipped.
                            if (group.ActiveSlots == 0)
                                continue;
                            // Stream 0 is the cube mesh and stream 1 holds the group's particles,
                            // so one call draws every particle as a cube.
                            group.VertexBuffers[0] = _cubeBuffer;
                            context.Graphics.GraphicsDevice.SetVertexBuffers(group.VertexBuffers);
                            // Draws _indices.Length / 3 triangles once for each active particle.
                            context.Graphics.GraphicsDevice.DrawInstancedPrimitives(PrimitiveType.TriangleList, 0, 0, _cube.Length, 0, _indices.Length / 3, group.ActiveSlots);

                        }
                    } catch (NoSuitableGraphicsDeviceException e)
                    {
                        Logger.LogException(e);
                        // A device failure turns particles off globally, so Register and Render do
                        // nothing from then on.
                        Constants.ShowParticles = false;
                    }

                    // Unbinding and popping state run whether or not drawing threw, so the device
                    // is left as it was before the pass.
                    context.Graphics.GraphicsDevice.SetVertexBuffers(null);
                    context.Graphics.GraphicsDevice.Indices = null;
                    context.PopRenderState();
                    context.PopShader();
                }

                // Same pass for inside-masked groups; only the non-shadow shader differs.
                if (_insideMaskedGroups.Count > 0) {
                    context.PushShader();

                    if(shadowMap) context.SetShader(context.GetShader("ShadowParticles"));
                    else context.SetShader(context.GetShader("ParticlesInsideMapping"));

                    context.SetShaderValue("xParticleNow", TimeCode(renderTimestep));

                    context.PushRenderState();
                    try 
                    {
                        context.SetRasterizerState(CullMode.None);

                        var pose = Matrix4F.CreateTranslationAndMultiply(_particleOrigin - renderOrigin, ref matrix);
                        context.PrepareToDraw(ref pose);

                        context.Graphics.GraphicsDevice.Indices = _indexBuffer;
                        
                        foreach (var group in _insideMaskedGroups)
                        {
                            if (group.ActiveSlots == 0)
                                continue;
                            group.VertexBuffers[0] = _cubeBuffer;
                            context.Graphics.GraphicsDevice.SetVertexBuffers(group.VertexBuffers);
                            context.Graphics.GraphicsDevice.DrawInstancedPrimitives(PrimitiveType.TriangleList, 0, 0, _cube.Length, 0, _indices.Length / 3, group.ActiveSlots);

                        }
                    } catch (NoSuitableGraphicsDeviceException e)
                    {
                        Logger.LogException(e);
                        Constants.ShowParticles = false;
                    }

                    context.Graphics.GraphicsDevice.SetVertexBuffers(null);
                    context.Graphics.GraphicsDevice.Indices = null;
                    context.PopRenderState();
                    context.PopShader();
                }
            }
        }

        private ParticleGroup FindActiveGroup(Particle particle, bool insideMasking)
        {
            // Inside-masked particles get their own list only when weather particles are enabled;
            // otherwise they share the normal list.
            var useGroup = insideMasking && Constants.WeatherParticles ? _insideMaskedGroups : _groups;

            if (useGroup.Count > 0)
            {
                var last = useGroup[useGroup.Count - 1];
                // A particle joins the newest group only if that group has room and its particles
                // are still alive when the new one starts; for example, a group ending at 8.0 does
                // not take a particle starting at 9.0, so a spare is used instead.
                if (last.SlotsLeft > 0 && last.EndTime >= particle.StartTime)
                    return last;
            }

            // Empty pool: the caller records the failure.
            if (_spares.Count <= 0)
                return null;

            useGroup.Add(_spares.Pop());
            return useGroup[useGroup.Count - 1];
        }

        /// <summary>
        /// Disposes pooled and active groups alike, then releases the shared buffers through the
        /// GPU resource helper.
        /// </summary>
        public void Dispose()
        {
            foreach (var group in _spares)
            {
                group.Dispose();
            }
            _spares.Clear();
            
            foreach (var group in _groups)
            {
                group.Dispose();
            }
            _groups.Clear();

            foreach (var group in _insideMaskedGroups) {
                group.Dispose();
            }
            _insideMaskedGroups.Clear();

            if (_indexBuffer != null) {
                ClientContext.GpuResources.Release(_indexBuffer);
                _indexBuffer = null;
            }
            
            if (_cubeBuffer != null)
            {
                ClientContext.GpuResources.VoxelVertexRelease(_cubeBuffer);
                _cubeBuffer = null;
            }
        }

        /// <summary>
        /// Drops all active particles but keeps the groups and their buffers for reuse.
        /// </summary>
        public void Cleanup()
        {
            ResetGroups();
        }
    }
    
    /// <summary>
    /// A 96-byte per-instance vertex; its field offsets must match the declaration below and the
    /// sizeof(Particle) used in uploads.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Pack = 1)]
    public struct Particle : IVertexType
    {
        [FieldOffset(0)]  public Vector3F InitialPosition;
        [FieldOffset(12)] public Vector3F InitialVelocity;
        [FieldOffset(24)] public Vector3F Acceleration;
        [FieldOffset(36)] public Vector3F InitialAngle;
        [FieldOffset(48)] public Vector3F AngularVelocity;
        [FieldOffset(60)] public Color Color;
        /// <summary>
        /// The shader reads Scale, StartTime, LiveDuration and MoveDuration together as one Vector4
        /// at offset 64.
        /// </summary>
        [FieldOffset(64)] public float Scale;
        [FieldOffset(68)] public float StartTime;
        [FieldOffset(72)] public float LiveDuration;
        [FieldOffset(76)] public float MoveDuration;
        /// <summary>
        /// Offsets 80 to 92 form a second Vector4, so the unused fields hold VelocityStretch and
        /// Emissive at the positions the declaration expects.
        /// </summary>
        [FieldOffset(80)] public float Unused0;
        [FieldOffset(84)] public float VelocityStretch;
        [FieldOffset(88)] public float Emissive;
        [FieldOffset(92)] public float Unused3;

        public static readonly VertexDeclaration VertexDeclaration;

        static Particle()
        {
            // The eight elements cover bytes 0 to 95, and each Vector4 element spans four float
            // fields.
            var vertexDeclaration = new VertexDeclaration(
                new VertexElement(0, VertexElementFormat.Vector3, VertexElementUsage.Position, 1),
                new VertexElement(12, VertexElementFormat.Vector3, VertexElementUsage.TextureCoordinate, 1),
                new VertexElement(24, VertexElementFormat.Vector3, VertexElementUsage.TextureCoordinate, 2),
                new VertexElement(36, VertexElementFormat.Vector3, VertexElementUsage.TextureCoordinate, 3),
                new VertexElement(48, VertexElementFormat.Vector3, VertexElementUsage.TextureCoordinate, 4),
                new VertexElement(60, VertexElementFormat.Color, VertexElementUsage.Color, 3),
                new VertexElement(64, VertexElementFormat.Vector4, VertexElementUsage.TextureCoordinate, 5),
                new VertexElement(80, VertexElementFormat.Vector4, VertexElementUsage.TextureCoordinate, 6)
            ) {Name = "ParticleVertex.VertexDeclaration"};
            
            
            VertexDeclaration = vertexDeclaration;
        }

        VertexDeclaration IVertexType.VertexDeclaration
        {
            get { return VertexDeclaration; }
        }
    }
}
