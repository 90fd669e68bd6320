/*
 * Pairs a particle effect with a sound effect and drives both from one Render call. The particle
 * effect is rendered on every Normal pass. The sound effect is rendered on the first Normal pass
 * and afterwards only until it reports completion. The pair is complete when both parts are
 * complete. Dispose disposes only the sound effect, and Pause, Resume and Stop do nothing.
 */
using Plukit.Base;
using Dornenor.Draw;
using Dornenor.Logic;
using Dornenor.Rendering;

namespace Dornenor.Effects
{
    public sealed class ParticleSoundEffect : IEffect
    {
        private readonly IEffect _particleEffect;
        private readonly IEffect _soundEffect;
        /// <summary>
        /// True until the first Normal pass, which renders the sound without checking completion so
        /// the sound gets started.
        /// </summary>
        private bool _playOnce = true;

        public ParticleSoundEffect(IEffect particleEffect, IEffect soundEffect)
        {
            _particleEffect = particleEffect;
            _soundEffect = soundEffect;
        }

        public void Dispose()
        {
            _soundEffect.Dispose();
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

        public bool Completed()
        {
            // Both parts must report completion; a finished particle effect alone does not end the
            // pair.
            return _particleEffect.Completed() && _soundEffect.Completed();
        }

        public void Render(Entity entity, EntityPainter painter, Timestep renderTimestep, DeviceContext graphics, ref Matrix4F matrix, Vector3D renderOrigin, Vector3D position, RenderMode renderMode)
        {
            if (renderMode == RenderMode.Normal)
            {
                _particleEffect.Render(entity, painter, renderTimestep, graphics, ref matrix, renderOrigin, position, renderMode);
                if (_playOnce)
                {
                    _soundEffect.Render(entity, painter, renderTimestep, graphics, ref matrix, renderOrigin, position, renderMode);
                    _playOnce = false;
                }
                else
                {
                    // After the first pass, the sound is no longer rendered once it reports
                    // completion.
                    if (!_soundEffect.Completed())
                        _soundEffect.Render(entity, painter, renderTimestep, graphics, ref matrix, renderOrigin, position, renderMode);
                }
            }
        }
    }
}
