/*
 * Opens the line placer settings overlay for the local player. BuildTrigger wraps a data blob in
 * an EffectTrigger of this kind. The instance reads the destructive and supported flags from the
 * data's "settings" blob, both defaulting to false. On its first Normal render, the instance
 * completes and, if the entity is the local player and no overlay is open, shows the settings
 * overlay with those flags.
 */
using Plukit.Base;
using Dornenor.Draw;
using Dornenor.Logic;
using Dornenor.Rendering;

namespace Dornenor.Effects
{
    public sealed class ShowLinePlacerSettingsEffectBuilder : IEffectBuilder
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
            return "dornenor.effect.ShowLinePlacerSettings";
        }

        public static EffectTrigger BuildTrigger(Blob data)
        {
            // The blob is expected to hold a "settings" blob, which EffectInstance reads.
            return new EffectTrigger(KindCode(), data);
        }

        public sealed class EffectInstance : IEffect
        {
            private bool _completed;
            private bool destructive;
            private bool supported;

            public EffectInstance(Timestep step, Entity entity, EntityPainter painter, EntityUniverseFacade facade, Blob data)
            {
                // GetBool defaults both flags to false when "settings" lacks them.
                Blob settings = data.GetBlob("settings");
                destructive = settings.GetBool("destructive", false);
                supported = settings.GetBool("supported", false);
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
                    // Completion is set before the checks, so the effect fires only once. If the
                    // entity is another player or an overlay is already open, nothing is shown and
                    // there is no retry.
                    this._completed = true;
                    if (ClientContext.PlayerFacade.IsLocalPlayer(entity))
                    {
                        if (!ClientContext.OverlayController.IsOpen())
                            ClientContext.OverlayController.LinePlacerSettings.Show(destructive, supported);
                    }
                }
            }
        }
    }
}
