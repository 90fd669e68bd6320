/*
 * Opens the mailbox overlay for the local player. BuildTrigger creates an EffectTrigger of this
 * kind with no data, and the instance reads nothing from its arguments. On the first Normal
 * render, the instance marks itself completed and shows the mailbox, but only if the entity is the
 * local player and no overlay is already open.
 */
using Plukit.Base;
using Dornenor.Draw;
using Dornenor.Logic;
using Dornenor.Rendering;

namespace Dornenor.Effects
{
    public sealed class ShowMailboxEffectBuilder : IEffectBuilder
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
            return "dornenor.effect.ShowMailbox";
        }

        public static EffectTrigger BuildTrigger()
        {
            // The trigger carries no data because the instance needs none.
            return new EffectTrigger(KindCode());
        }

        public sealed class EffectInstance : IEffect
        {
            private bool _completed;

            public EffectInstance(Timestep step, Entity entity, EntityPainter painter, EntityUniverseFacade facade, Blob data)
            {
            }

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

            public bool Completed()
            {
                return this._completed;
            }

            public void Render(Entity entity, EntityPainter painter, Timestep renderTimestep, DeviceContext graphics, ref Matrix4F matrix, Vector3D renderOrigin, Vector3D position, RenderMode renderMode)
            {
                // A completed instance ignores every later render.
                if (this._completed)
                    return;
                if (renderMode == RenderMode.Normal)
                {
                    // Completion is set before the checks, so the effect fires once. If the entity
                    // is another player or an overlay is already open, the mailbox is not shown
                    // and there is no retry.
                    this._completed = true;
                    if (ClientContext.PlayerFacade.IsLocalPlayer(entity))
                    {
                        if (!ClientContext.OverlayController.IsOpen())
                            ClientContext.OverlayController.Mailbox.Show();
                    }
                }
            }
        }
    }
}
