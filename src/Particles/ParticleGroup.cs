/*
 * Batches up to 512 particles in a CPU array and mirrors them into a dynamic GPU vertex buffer,
 * which serves as the per-instance stream for instanced drawing. Append only adds at the end and
 * tracks the latest end time of any particle. Prepare uploads just the slots appended since the
 * last upload, and rebuilds the buffer when the device context is refreshed. Reset rewinds the
 * counters so the group can be reused without freeing the buffer; Dispose frees it.
 */
using System;
using Microsoft.Xna.Framework.Graphics;
using Dornenor.Draw;

namespace Dornenor.Particles
{
    internal sealed class ParticleGroup : IDisposable
    {
        /// <summary>
        /// The capacity of the CPU array and the vertex count of the GPU buffer, so the two always
        /// match.
        /// </summary>
        private const int Slots = 512;
        /// <summary>
        /// Passed to CheckContextRefresh; when a refresh is reported, the buffer is dropped and
        /// later rebuilt.
        /// </summary>
        private int _contextRevision;

        internal DynamicVertexBuffer Vbo;
        private readonly Particle[] _buffer;
        /// <summary>
        /// Largest StartTime + LiveDuration of the appended particles, on the manager's TimeCode
        /// clock; for example, particles ending at 3.0 and 5.5 give 5.5, and the manager recycles
        /// the group once "now" passes it.
        /// </summary>
        public float EndTime;
        public int SlotsLeft;
        /// <summary>
        /// The caller fills index 0 with the shared cube geometry; index 1 is this group's buffer,
        /// stepped once per instance.
        /// </summary>
        public VertexBufferBinding[] VertexBuffers;
        /// <summary>
        /// Number of slots already uploaded and drawable; it lags behind _nextSlot until Prepare
        /// runs.
        /// </summary>
        public int ActiveSlots;
        private int _nextSlot;

        public ParticleGroup()
        {
            SlotsLeft = Slots;
            _nextSlot = 0;
            ActiveSlots = 0;
            _buffer = new Particle[SlotsLeft];
        }

        public void Append(Particle particle)
        {
            // Callers must check SlotsLeft first; appending to a full group throws.
            if (SlotsLeft <= 0)
                throw new Exception();

            _buffer[_nextSlot++] = particle;
            EndTime = Math.Max(EndTime, particle.StartTime + particle.LiveDuration);
            SlotsLeft--;
        }

        public unsafe void Prepare(DeviceContext device)
        {
            if (device.CheckContextRefresh(ref _contextRevision))
            {
                if (Vbo != null)
                {
                    Vbo.Dispose();
                    Vbo = null;
                }
            }

            // Nothing appended yet, so no buffer is created for an empty group.
            if (_nextSlot == 0)
                return;

            if (Vbo == null)
            {
                Vbo = new DynamicVertexBuffer(device.Graphics.GraphicsDevice, Particle.VertexDeclaration, Slots, BufferUsage.WriteOnly);
                VertexBuffers = new VertexBufferBinding[2];
                VertexBuffers[1] = new VertexBufferBinding(Vbo, 0, 1);
                // A fresh buffer holds nothing, so every slot from 0 must be uploaded again.
                ActiveSlots = 0;
            }

            // Only the tail added since the last upload is written: with ActiveSlots 10 and
            // _nextSlot 25, 15 particles go in at byte offset 10 times the 96-byte stride.
            // NoOverwrite fits because earlier slots are never rewritten.
            if (_nextSlot > ActiveSlots)
            {
                // Pins the array at the first new particle so its address can be handed to the
                // buffer.
                fixed (void* buffer = &_buffer[ActiveSlots])
                {
                      Vbo.SetDataPointerEXT(ActiveSlots * Particle.VertexDeclaration.VertexStride, 
                          new IntPtr(buffer), 
                          sizeof(Particle) * (_nextSlot - ActiveSlots), 
                          SetDataOptions.NoOverwrite
                      );
                }
                ActiveSlots = _nextSlot;
            }
        }

        public void Dispose()
        {
            if (Vbo != null)
            {
                Vbo.Dispose();
                Vbo = null;
            }
        }

        /// <summary>
        /// Keeps the vertex buffer; because ActiveSlots returns to 0, the next Prepare refills it
        /// from slot 0.
        /// </summary>
        public void Reset()
        {
            SlotsLeft = Slots;
            _nextSlot = 0;
            ActiveSlots = 0;
        }
    }
}
