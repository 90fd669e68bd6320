using System;
using Plukit.Base;
using Dornenor.Logic;
using Dornenor.Rendering;

namespace Dornenor.Effects
{
    /// <summary>
    /// A running instance of an effect, owned by whoever asked the EffectDatabase for it. The
    /// owner renders it each frame and disposes it when done.
    /// </summary>
    public interface IEffect : IDisposable
    {
        void Pause();
        void Resume();
        void Stop();
        /// <summary>
        /// True once a triggered effect has finished everything it plays.
        /// </summary>
        bool Completed();
        void Render(Entity entity, EntityPainter painter, Timestep renderTimestep, Draw.DeviceContext graphics, ref Matrix4F matrix, Vector3D renderOrigin, Vector3D position, RenderMode renderMode);
    }
}
