/*
 * Effect builder for a kind that shows nothing. Every instance ignores pause, resume, stop and
 * render, and reports completed from the start. The builder keeps no state, so Load and Dispose
 * have nothing to do.
 */
using Plukit.Base;
using Dornenor.Logic;
using Dornenor.Rendering;

namespace Dornenor.Effects
{
    internal sealed class NoOpEffectBuilder : IEffectBuilder
    {
        public void Dispose()
        {
        }

        public void Load()
        {
        }

        public string Kind()
        {
            return "dornenor.effect.NoOp";
        }

        public IEffect Instance(Timestep step, Entity entity, EntityPainter painter, EntityUniverseFacade facade, Blob data, EffectDefinition definition, EffectMode mode)
        {
            return new NoOpEffect();
        }

        sealed class NoOpEffect : IEffect
        {
            public void Dispose()
            {
                
            }

            public void Pause()
            {
                
            }

            public void Resume()
            {

            }

            public void Stop()
            {
                
            }

            /// <summary>
            /// Always true, so an owner that drops completed effects can discard this one at once.
            /// </summary>
            public bool Completed()
            {
                return true;
            }

            public void Render(Entity entity, EntityPainter painter, Timestep renderTimestep, Draw.DeviceContext graphics, ref Matrix4F matrix, Vector3D renderOrigin, Vector3D position, RenderMode renderMode)
            {

            }
        }

    }
}
