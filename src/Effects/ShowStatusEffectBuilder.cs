/*
 * Shows a named status effect in the web overlay for the local player. BuildTrigger wraps a data
 * blob in an EffectTrigger of this kind. The instance stores the blob's "effect" string. On the
 * first Normal render, the instance marks itself completed and, for the local player only, calls
 * the overlay's showStatusEffects and then showEffect with that string.
 */
using Plukit.Base;
using Dornenor.Draw;
using Dornenor.Logic;
using Dornenor.Rendering;

namespace Dornenor.Effects
{
    public sealed class ShowStatusEffectBuilder : IEffectBuilder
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
            return "dornenor.effect.ShowStatusEffect";
        }

        public static EffectTrigger BuildTrigger(Blob data)
        {
            // The blob is expected to carry the "effect" string that EffectInstance reads.
            return new EffectTrigger(KindCode(), data);
        }

        public sealed class EffectInstance : IEffect
        {
            private bool _completed;
            /// <summary>
            /// The status effect name passed unchanged to the overlay's showEffect call.
            /// </summary>
            private string effect;

            public EffectInstance(Timestep step, Entity entity, EntityPainter painter, EntityUniverseFacade facade, Blob data)
            {
                effect = data.GetString("effect");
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

            public void Render(Entity entity, EntityPainter painter, Timestep renderTimestep, DeviceContext graphics, ref Matrix4F matrix, Vector3D renderOrigin, Vector3D position, RenderMode renderMode)
            {
                // A completed instance ignores every later render.
                if (this._completed)
                    return;
                if (renderMode == RenderMode.Normal)
                {
                    // Completion is set before the player check, so the overlay calls happen at
                    // most once, and never for another player's entity.
                    this._completed = true;

                    if (ClientContext.PlayerFacade.IsLocalPlayer(entity))
                    {
                        WebOverlayRenderer overlayRenderer = ClientContext.WebOverlayRenderer;
                        // The status effects view is shown first, then showEffect receives the
                        // stored name.
                        overlayRenderer.Call("showStatusEffects");
                        overlayRenderer.Call("showEffect", effect);
                    }
                }
            }
        }
    }
}
