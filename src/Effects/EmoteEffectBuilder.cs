/*
 * Turns an emote code carried in a blob into a single emote start on the entity's painter.
 * BuildTrigger packs the code into a new blob under the emote kind. An instance resolves the code
 * when it is constructed; the special none code instead stops the current emote and completes at
 * once. Otherwise the first normal-mode render starts the emote and marks the instance completed,
 * so the emote starts only once.
 */
using Plukit.Base;
using Dornenor.Logic;
using Dornenor.Rendering;

namespace Dornenor.Effects
{
    public sealed class EmoteEffectBuilder : IEffectBuilder
    {
        public void Dispose()
        {
        }

        public void Load()
        {
        }

        public string Kind()
        {
            return KindCode();
        }

        public IEffect Instance(Timestep step, Entity entity, EntityPainter painter, EntityUniverseFacade facade, Blob data, EffectDefinition definition, EffectMode mode)
        {
            return new EffectInstance(step, entity, painter, facade, data);
        }

        public static string KindCode()
        {
            return "dornenor.effect.Emote";
        }

        public static EffectTrigger BuildTrigger(EmoteConfiguration emote)
        {
            return BuildTrigger(emote.Code);
        }

        /// <summary>
        /// The returned trigger owns this blob, and EffectRequestQueue disposes it after copying
        /// the data.
        /// </summary>
        public static EffectTrigger BuildTrigger(string emote)
        {
            var data = BlobAllocator.Blob(true);
            data.SetString("emote", emote);
            return new EffectTrigger(KindCode(), data);
        }

        public sealed class EffectInstance : IEffect
        {
            private readonly EmoteConfiguration _emote;
            private bool _completed;

            public EffectInstance(Timestep step, Entity entity, EntityPainter painter, EntityUniverseFacade facade, Blob data)
            {
                
                var emote = data.GetString("emote");
                // The none code skips the emote lookup, so _emote stays null and Render returns
                // early.
                if (emote == "dornenor.emote.None")
                {
                    painter.StopEmote(entity);
                    this._completed = true;
                }
                else
                {
                    this._emote = GameContext.EmoteDatabase.Get(emote);
                }
            }

            public void Dispose()
            {
            }

            public bool Completed()
            {
                return this._completed;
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

            public void Render(Entity entity, EntityPainter painter, Timestep renderTimestep, Draw.DeviceContext graphics, ref Matrix4F matrix, Vector3D renderOrigin, Vector3D position, RenderMode renderMode)
            {
                if (this._completed) return;

                // Completion waits for a normal-mode pass; other modes leave the emote pending.
                if(renderMode == RenderMode.Normal)
                {
                    this._completed = true;
                    painter.StartEmote(entity, renderTimestep, this._emote);
                }
            }
        }

    }
}
