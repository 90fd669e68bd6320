/*
 * Draws the particle effect of an emitter tile. On the first RenderUpdate, Setup reads the
 * particle name from the tile's EmitterTileComponent and builds one ParticleSource. After that,
 * Render places the source at the logic's bottom centre, rotates it by the tile variant's rotation
 * and draws it in normal render mode only. Emotes and the other update hooks are ignored.
 */
using Plukit.Base;
using Dornenor.Client;
using Dornenor.Draw;
using Dornenor.Logic;
using Dornenor.Particles;
using Dornenor.Rendering;

namespace Dornenor.TileStates
{
    class EmitterdTileStateEntityPainter : EntityPainter
    {
        protected bool Configured;
        private string _particles;
        private ParticleSource _particleSource;

        protected override void Dispose(bool disposing)
        {
        }

        public override void RenderUpdate(Timestep timestep, Entity entity, AvatarController avatarController, EntityUniverseFacade facade, int updateSteps)
        {
            Setup(entity);
        }

        public override void ClientUpdate(Timestep timestep, Entity entity, AvatarController avatarController, EntityUniverseFacade facade)
        {
        }

        public override void ClientPostUpdate(Timestep timestep, Entity entity, AvatarController avatarController, EntityUniverseFacade facade)
        {
        }

        public override void BeforeRender(DeviceContext graphics, Vector3D renderOrigin, Entity entity, AvatarController avatarController, Timestep renderTimestep)
        {
        }

        public override void Render(DeviceContext graphics, ref Matrix4F matrix, Vector3D renderOrigin, Entity entity, AvatarController avatarController, Timestep renderTimestep, RenderMode renderMode)
        {
            // Render draws nothing until RenderUpdate has run Setup at least once.
            if (!Configured) return;

            if (!_particles.IsNullOrEmpty() && renderMode == RenderMode.Normal)
            {
                var logic = entity.Logic as EmitterTileStateEntityLogic;
                var bottom = logic.GetBottomCenter();
                // Falls back to the physics position (the tile centre set at spawn) until the
                // logic has computed a bottom centre.
                var position = bottom == null ? entity.Physics.Position : bottom.Value;
                _particleSource.Offset = position;
                // The tile's Y rotation for its variant is multiplied into the render matrix so
                // that the particles turn with the tile.
                var rotMat = Matrix4F.CreateRotationY(logic.GetTileConfig().GetRotationInRadians(logic.GetVariant()));
                _particleSource.Matrix = matrix.Multiply(ref rotMat);
                _particleSource.Render(renderTimestep, renderMode);
            }
        }

        private bool Setup(Entity entity)
        {
            // Setup runs its body once. A tile with no particle name is still marked configured,
            // and it never gets a source.
            if (Configured) return true;

            var logic = entity.Logic as EmitterTileStateEntityLogic;
            _particles = logic.GetTileConfig().Components.Get<Tiles.TileComponents.EmitterTileComponent>().Particles;
            // An EmitDuration of 0 is set on the source when it is built.
            if (!_particles.IsNullOrEmpty()) _particleSource = new ParticleSource(GameContext.ParticleDatabase.GetParticle(_particles).ParticleData) { EmitDuration = 0 };
            Configured = true;
            return true;
        }

        public override void StartEmote(Entity entity, Timestep renderTimestep, EmoteConfiguration emote)
        {
        }
    }
}
