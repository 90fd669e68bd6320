/*
 * Draws a quest plant entity on the client. Its effects are updated and rendered every frame
 * through an effect renderer taken from an allocator. When map-mode head rendering is on and the
 * tile config allows it, the tile's icon is also drawn at the entity's location. In world mode, a
 * failed visibility check on the tile center skips only the icon. The renderer is disposed and
 * released in Dispose.
 */
using Plukit.Base;
using Dornenor.Client;
using Dornenor.Core;
using Dornenor.Draw;
using Dornenor.Effects;
using Dornenor.Logic;
using Dornenor.Rendering;

namespace Dornenor.TileStates
{
    public sealed class QuestPlantTileStateEntityPainter : EntityPainter
    {
        /// <summary>
        /// Allocated with the painter and released in Dispose, so each allocation is paired with
        /// one release.
        /// </summary>
        private EffectRenderer _effectRenderer = Allocator.EffectRenderer.Allocate();
        private EntityId _thisTotem = EntityId.NullEntityId;

        protected override void Dispose(bool disposing)
        {
            if (disposing) {
                if (_effectRenderer != null) {
                    _effectRenderer.Dispose();
                    Allocator.EffectRenderer.Release(ref _effectRenderer);
                }
            }
        }

        public override void RenderUpdate(
            Timestep timestep, 
            Entity entity, 
            AvatarController avatarController,
            EntityUniverseFacade facade,
            int updateSteps)
        {
            _effectRenderer.RenderUpdate(timestep, entity.Effects, entity, this, facade, entity.Physics.Position);
        }

        public override void ClientUpdate(
            Timestep timestep, 
            Entity entity, 
            AvatarController avatarController, 
            EntityUniverseFacade facade) {

        }

        public override void ClientPostUpdate(
            Timestep timestep, 
            Entity entity, 
            AvatarController avatarController, 
            EntityUniverseFacade facade)
        {

        }
        
        public override void BeforeRender(DeviceContext graphics, Vector3D renderOrigin, Entity entity, AvatarController avatarController, Timestep renderTimestep)
        {

        }

        public override void Render(DeviceContext graphics, ref Matrix4F matrix, Vector3D renderOrigin, Entity entity, AvatarController avatarController, Timestep renderTimestep, RenderMode renderMode)
        {
            _effectRenderer.Render(entity, this, renderTimestep, graphics, ref matrix, renderOrigin, renderMode);

            // The entity's logic must be a QuestPlantTileStateEntityLogic, since the cast result
            // is used without a null check.
            var logic = entity.Logic as QuestPlantTileStateEntityLogic;
            _thisTotem = entity.Id;

            if (renderMode == RenderMode.World) {
                // Effects were already rendered above, so this early return skips only the map
                // icon.
                if (!PlayerCanSee(logic.GetTileCenter(), avatarController, renderTimestep, Constants.BaseRendererRadius))
                    return;
            }

            // Render quest plant on map
            if (ClientContext.PlayerFacade.RenderHeadsInMapMode && logic.GetTileConfig().QuestTSEAppearsOnMap) {
                // Ambient is forced to full white and the Z bias pulled forward for the icon.
                // Afterwards ambient returns to its saved value and Z bias is reset to zero.
                var oldAmbient = graphics.GetShaderValueVector3F("xAmbientColor");

                graphics.SetShaderValue("xAmbientColor", Vector3F.One);
                graphics.SetShaderValue("xZBias", -10f);

                var drawable = logic.GetTileConfig().Icon;
                var itemScale = Constants.MapQuestTileRenderScale;

                // Placed from the integer tile location rather than the tracked tile center,
                // relative to the render origin.
                Vector3F pos = (logic.Location.ToVector3D() - renderOrigin).ToVector3F();

                Matrix4F worldMatrix;
                // Built by rotating about Y by the variant's rotation, then scaling, then
                // translating, then multiplying by the incoming matrix.
                Matrix4F scaleMatrix = Matrix4F.Identity.Rotate(logic.GetRotationInRadians(), Vector3F.UnitY);

                scaleMatrix = scaleMatrix.Scale(itemScale);
                scaleMatrix = scaleMatrix.Translate(pos);
                worldMatrix = scaleMatrix.Multiply(ref matrix);
                drawable.Render(graphics, ref worldMatrix);
                graphics.SetShaderValue("xZBias", 0f);
                graphics.SetShaderValue("xAmbientColor", oldAmbient);
                
            }
        }
        public override void StartEmote(Entity entity, Timestep renderTimestep, EmoteConfiguration emote) {

        }
    }
}
