/*
 * Holds one running effect instance for a code, together with the step it last started or stopped
 * at. Start asks the effect database for a sustained instance. Stop stops and disposes the
 * instance and records the stop step. Running tells whether an instance is held.
 */
using Plukit.Base;
using Dornenor.Draw;
using Dornenor.Logic;
using Dornenor.Rendering;

namespace Dornenor.Effects
{
    public sealed class Entry
    {
        public Timestep Timestep;
        private IEffect _instance;
        
        public void Stop(Timestep step)
        {
            if (this._instance != null)
            {
                this._instance.Stop();
                this._instance.Dispose();
            }
            this._instance = null;
            this.Timestep = step;
        }

        public void Pause()
        {
            if (this._instance != null)
            {
                this._instance.Pause();
            }
        }

        public void Resume()
        {
            if (this._instance != null)
            {
                this._instance.Resume();
            }
        }

        public  bool Running()
        {
            return this._instance != null;
        }

        public void Start(string key, Timestep step, Entity entity, EntityPainter painter, EntityUniverseFacade facade, Blob data)
        {
            this.Timestep = step;
            this._instance = GameContext.EffectDatabase.Instance(key, EffectMode.Sustain, step, entity, painter, facade, data);
        }

        public void Render(Entity entity, EntityPainter painter, Timestep renderTimestep, DeviceContext graphics, ref Matrix4F matrix, Vector3D renderOrigin, Vector3D offset , RenderMode renderMode)
        {
            // Calls the instance without a null check, so callers must check Running first, or a
            // stopped entry throws.
            this._instance.Render(entity, painter, renderTimestep, graphics, ref matrix, renderOrigin, offset, renderMode);
        }
    }
}
