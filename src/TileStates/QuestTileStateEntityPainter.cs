/*
 * Draws a quest tile-state entity. Its effects render every frame through a pooled effect
 * renderer, which follows the same allocate, update, dispose and release cycle as in the other
 * effect painters. In map mode, when the player facade's RenderHeadsInMapMode flag is set and the
 * tile configuration allows it, the tile's icon is also drawn at the tile location, rotated and
 * scaled. Ambient colour and Z bias are changed only around the icon and put back afterwards.
 */
using Dornenor.Draw;
using Dornenor.Effects;
using Dornenor.Logic;

namespace Dornenor.TileStates {
    public sealed class QuestTileStateEntityPainter : EntityPainter {
        private EffectRenderer _effectRenderer = Allocator.EffectRenderer.Allocate();
        private EntityId _thisTotem = EntityId.NullEntityId;

        protected override void Dispose(bool disposing) {
            if (disposing) {
                if (_effectRenderer != null) {
                    _effectRenderer.Dispose();
                    Allocator.EffectRenderer.Release(ref _effectRenderer);
                }
            }
        }

        public override void RenderUpdate(Plukit.Base.Timestep timestep, Entity entity, Client.AvatarController avatarController, EntityUniverseFacade facade, int updateSteps) {
            _effectRenderer.RenderUpdate(timestep, entity.Effects, entity, this, facade, entity.Physics.Position);
        }

        public override void ClientUpdate(Plukit.Base.Timestep timestep, Entity entity, Client.AvatarController avatarController, EntityUniverseFacade facade) {
        }

        public override void ClientPostUpdate(Plukit.Base.Timestep timestep, Entity entity, Client.AvatarController avatarController, EntityUniverseFacade facade) {
        }

        public override void BeforeRender(DeviceContext graphics, Plukit.Base.Vector3D renderOrigin, Entity entity, Client.AvatarController avatarController, Plukit.Base.Timestep renderTimestep) {
        }

        public override void Render(DeviceContext graphics, ref Plukit.Base.Matrix4F matrix, Plukit.Base.Vector3D renderOrigin, Entity entity, Client.AvatarController avatarController, Plukit.Base.Timestep renderTimestep, Rendering.RenderMode renderMode) {
            _effectRenderer.Render(entity, this, renderTimestep, graphics, ref matrix, renderOrigin, renderMode);
            var logic = entity.Logic as QuestTileStateEntityLogic;
            _thisTotem = entity.Id;
            // Outside normal render mode the visibility test is skipped. In normal mode, the tile
            // centre must pass PlayerCanSee within the base renderer radius.
            if (renderMode != Rendering.RenderMode.Normal || PlayerCanSee(logic.GetTileCenter(), avatarController, renderTimestep, Core.Constants.BaseRendererRadius)) {
                if (ClientContext.PlayerFacade.RenderHeadsInMapMode && logic.GetTileConfig().QuestTSEAppearsOnMap) {
                    // The current ambient colour is saved, the icon draws with ambient at one and
                    // Z bias -10, and then Z bias goes back to 0 and ambient to the saved colour.
                    var ambientColor = graphics.GetShaderValueVector3F("xAmbientColor");
                    graphics.SetShaderValue("xAmbientColor", Plukit.Base.Vector3F.One);
                    graphics.SetShaderValue("xZBias", -10f);
                    Drawable icon = logic.GetTileConfig().Icon;
                    float scaleFactor = Core.Constants.MapQuestTileRenderScale;
                    Plukit.Base.Vector3F renderPos = (logic.Location.ToVector3D() - renderOrigin).ToVector3F();
                    // Builds the transform as rotation about Y, then scale, then translation to
                    // the tile position relative to the render origin, then the caller's matrix.
                    // Translating earlier would swing the icon around the render origin.
                    Plukit.Base.Matrix4F newMatrix = Plukit.Base.Matrix4F.Identity.Rotate(logic.GetRotationInRadians(), Plukit.Base.Vector3F.UnitY).Scale(scaleFactor).Translate(renderPos).Multiply(ref matrix);
                    icon.Render(graphics, ref newMatrix);
                    graphics.SetShaderValue("xZBias", 0f);
                    graphics.SetShaderValue("xAmbientColor", ambientColor);
                }
            }
        }

        public override void StartEmote(Entity entity, Plukit.Base.Timestep renderTimestep, EmoteConfiguration emote) {
        }
    }
}
