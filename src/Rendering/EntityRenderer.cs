/*
 * Draws entities by handing each one to the painter EntityRenderContext.FetchPainter returns for
 * it. BeforeRender and Render walk every entity in the universe, while the outline and billboard
 * methods act on one given entity. Painters do all the drawing; this class keeps no state.
 */
using System.Collections.Generic;
using Plukit.Base;
using Dornenor.Client;
using Dornenor.Draw;
using Dornenor.Logic;
using Dornenor.Trace;

namespace Dornenor.Rendering {

    public sealed class EntityRenderer {

        /// <summary>
        /// Each painter's BeforeRender runs for every entity, with no view test here.
        /// </summary>
        public void BeforeRender(DeviceContext graphics, Vector3D renderOrigin, Universe universe, Timestep renderTimestep, AvatarController avatarController) {
            using (TraceScope scope = new TraceScope(TraceKeys.EntityRenderer_Draw)) {
                foreach (KeyValuePair<EntityId, Entity> entry in universe.AllEntities()) {
                    EntityPainter painter = EntityRenderContext.FetchPainter(entry.Value);
                    painter.BeforeRender(graphics, renderOrigin, entry.Value, avatarController, renderTimestep);
                }
            }
        }

        /// <summary>
        /// Every entity goes to its painter for each render mode; this method applies no culling or
        /// mode filter itself.
        /// </summary>
        public void Render(DeviceContext graphics, ref Matrix4F matrix, Vector3D renderOrigin, Universe universe, Timestep renderTimestep, AvatarController avatarController, RenderMode renderMode) {

            using (TraceScope scope = new TraceScope(TraceKeys.EntityRenderer_Draw)) {
                foreach (KeyValuePair<EntityId, Entity> entry in universe.AllEntities()) {
                    EntityPainter painter = EntityRenderContext.FetchPainter(entry.Value);
                    painter.Render(graphics, ref matrix, renderOrigin, entry.Value, avatarController, renderTimestep, renderMode);
                }
            }
        }
        /// <summary>
        /// Outline fill and mask act on a single entity, with the painter chosen from that entity.
        /// </summary>
        public void RenderOutlineFill(DeviceContext graphics, ref Matrix4F matrix, Vector3D renderOrigin, Universe universe, Timestep renderTimestep, Entity entity, AvatarController avatarController) {
            using (TraceScope scope = new TraceScope(TraceKeys.EntityRenderer_Draw)) {
                EntityPainter painter = EntityRenderContext.FetchPainter(entity);
                painter.RenderOutlineFill(graphics, ref matrix, renderOrigin, entity, avatarController, renderTimestep);
            }
        }

        public void RenderOutlineMask(DeviceContext graphics, ref Matrix4F matrix, Vector3D renderOrigin, Universe universe, Timestep renderTimestep, Entity entity, AvatarController avatarController) {
            using (TraceScope scope = new TraceScope(TraceKeys.EntityRenderer_Draw)) {
                EntityPainter painter = EntityRenderContext.FetchPainter(entity);
                painter.RenderOutlineMask(graphics, ref matrix, renderOrigin, entity, avatarController, renderTimestep);
            }
        }

        /// <summary>
        /// Unlike the other methods, this one opens no trace scope.
        /// </summary>
        public void RenderBillboards(DeviceContext graphics, ref Matrix4F matrix, Vector3D renderOrigin, Entity entity) {
            EntityPainter painter = EntityRenderContext.FetchPainter(entity);
            painter.RenderBillboards(graphics, ref matrix, renderOrigin, entity);
        }
    }
}
