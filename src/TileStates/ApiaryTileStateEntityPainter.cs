/*
 * Drives an apiary entity's visuals on the client. RenderUpdate advances the entity's effects and
 * points the bee particles at the tile center, with a rate from the current rally stage or the
 * collection rate in Collection state. Render draws the effects and, in normal mode for an apiary
 * past None, draws the particles and plays the component's sound at the tile center. The painter
 * owns a pooled effect renderer and a sound emitter, both released in Dispose.
 */
using Plukit.Base;
using Dornenor.Client;
using Dornenor.Core;
using Dornenor.Draw;
using Dornenor.Effects;
using Dornenor.Logic;
using Dornenor.Rendering;
using Dornenor.Sound;

namespace Dornenor.TileStates
{
    internal class ApiaryTileStateEntityPainter : EntityPainter
    {
        /// <summary>
        /// Taken from the pool here and given back with Release in Dispose.
        /// </summary>
        private EffectRenderer _effectRenderer = Allocator.EffectRenderer.Allocate();
        private SoundEmitter _soundEmitter = new SoundEmitter(SoundEmitterVolumeGroup.Sounds);

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (_effectRenderer != null)
                {
                    _effectRenderer.Dispose();
                    Allocator.EffectRenderer.Release(ref _effectRenderer);
                }

                // This early return skips only the sound emitter, because the effect renderer was
                // already released above.
                if (_soundEmitter == null)
                {
                    return;
                }
                _soundEmitter.Dispose();
                _soundEmitter = null;
            }
        }

        public override void RenderUpdate(Timestep timestep, Entity entity, AvatarController avatarController, EntityUniverseFacade facade, int updateSteps)
        {
            _effectRenderer.RenderUpdate(timestep, entity.Effects, entity, this, facade, entity.Physics.Position);

            // An entity whose logic is not an apiary gets only its effects updated.
            var apiary = entity.Logic as ApiaryTileStateEntityLogic;
            if (apiary == null)
            {
                return;
            }
            apiary.BeeParticles.Offset = apiary.GetTileCenter();
            // Example: in Rallying with RallyStageIndex 2 the rate is RallyStages[2]; in
            // Collection it is CollectionStage, whatever the stage.
            apiary.BeeParticles.ParticlesPerSecond = apiary.State == ApiaryTileStateEntityLogic.ApiaryState.Collection ? apiary.Component.CollectionStage : apiary.Component.RallyStages[apiary.RallyStageIndex];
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

        public override void Render(DeviceContext graphics, ref Matrix4F matrix,
            Vector3D renderOrigin, Entity entity, AvatarController avatarController, Timestep renderTimestep,
            RenderMode renderMode)
        {
            _effectRenderer.Render(entity, this, renderTimestep, graphics, ref matrix, renderOrigin, renderMode);

            if (renderMode == RenderMode.Normal)
            {
                var apiary = entity.Logic as ApiaryTileStateEntityLogic;
                if (apiary == null)
                {
                    return;
                }

                // A hive with no queen yet shows no bees and makes no sound.
                if (apiary.State == ApiaryTileStateEntityLogic.ApiaryState.None)
                {
                    return;
                }

                apiary.BeeParticles.Render(renderTimestep, renderMode);

                _soundEmitter.Render(apiary.Location.ToTileCenterVector3D(), renderOrigin, RenderMode.Normal);
                // The sound is emitted only when the component names one.
                if (!string.IsNullOrEmpty(apiary.Component.Sound))
                {
                    _soundEmitter.EmitExclusive(apiary.Component.Sound);
                }
            }
        }


        public override void StartEmote(Entity entity, Timestep renderTimestep, EmoteConfiguration emote)
        {
        }
    }
}
