/*
 * Draws a fireworks launcher on the client. Its effects, such as the fuse, advance in RenderUpdate
 * and are drawn in every render pass. In normal mode, Render also shows the launcher's remaining
 * seconds as a billboard number when the viewer is near. The number buffer is purged in
 * BeforeRender and refilled and drawn in Render, so each frame shows only the current value.
 */
using System;
using Plukit.Base;
using Dornenor.Client;
using Dornenor.Core;
using Dornenor.Draw;
using Dornenor.Logic;
using Dornenor.Rendering;

namespace Dornenor.TileStates {

    internal sealed class FireworksLauncherTileStateEntityPainter : EntityPainter {

        private readonly BillboardNumberRenderer _billboardNumberRenderer = new BillboardNumberRenderer();

        /// <summary>
        /// Taken from a pool and handed back, after Dispose, in the disposing branch.
        /// </summary>
        private Effects.EffectRenderer _effectRenderer = Allocator.EffectRenderer.Allocate();

        protected override void Dispose(bool disposing) {
            if (disposing) {
                if (_effectRenderer != null) {
                    _effectRenderer.Dispose();
                    Allocator.EffectRenderer.Release(ref _effectRenderer);
                }
            }
        }

        public override void RenderUpdate(Timestep timestep, Entity entity, AvatarController avatarController, EntityUniverseFacade facade, int updateSteps) {
            _effectRenderer.RenderUpdate(timestep, entity.Effects, entity, this, facade, entity.Physics.Position);
        }

        public override void ClientUpdate(Timestep timestep, Entity entity, AvatarController avatarController, EntityUniverseFacade facade) {
        }

        public override void ClientPostUpdate(Timestep timestep, Entity entity, AvatarController avatarController, EntityUniverseFacade facade) {
        }

        public override void BeforeRender(DeviceContext graphics, Vector3D renderOrigin, Entity entity, AvatarController avatarController, Timestep renderTimestep) {
            _billboardNumberRenderer.Purge();
        }

        public override void Render(DeviceContext graphics, ref Matrix4F matrix, Vector3D renderOrigin, Entity entity, AvatarController avatarController, Timestep renderTimestep, RenderMode renderMode) {
            _effectRenderer.Render(entity, this, renderTimestep, graphics, ref matrix, renderOrigin, renderMode);

            // Other render modes get effects only, no number.
            if (renderMode != RenderMode.Normal) {
                return;
            }

            var logic = entity.TileStateEntityLogic as FireworksLauncherTileStateEntityLogic;
            if (logic == null) {
                return;
            }

            var bottom = logic.GetBottomOffset();
            // Squared distance from the viewer to the launcher's bottom point, compared with a
            // squared cull value.
            var dist = (avatarController.Physics.Position - bottom).LengthSquared();

            // Four times the squared cull distance means twice the docked-item cull range.
            var cullDistance = Constants.DockedItemCountRenderCullDistanceSquared * 4;

            if (dist < cullDistance) {
                // Example: at distance 0, size is (2 − 1) × 2 = 2; near the cull edge it nears (2
                // − 0) × 2 = 4, so digits grow as the viewer moves away.
                var size = (2f - ((cullDistance - (float)dist) / cullDistance)) * 2f;
                // The digits sit at CountdownOffset above the bottom point.
                _billboardNumberRenderer.DrawInteger((int)Math.Floor(logic.LaunchSecondsRemaining), bottom + logic.FireworksLauncherComponent.CountdownOffset, Vector3D.Zero, size);
            }

            // Draw runs even when nothing was queued this frame.
            _billboardNumberRenderer.Draw(graphics, renderOrigin, ref matrix);
        }

        public override void StartEmote(Entity entity, Timestep renderTimestep, EmoteConfiguration emote) {
        }
    }
}
