/*
 * Plays a particle burst at a dirt tile where a plant has grown. The constructor uses the
 * painter's GrownPlantParticles, or a new source built from a particle code in the data, plus an
 * optional offset. If setup throws, the exception is logged and the effect is marked invalid:
 * Completed then reports finished and Render does nothing. GrownPlantEffectBuilder casts the
 * painter to DirtTileStateEntityPainter before constructing the effect.
 */
using System;
using Plukit.Base;
using Dornenor.Draw;
using Dornenor.Logic;
using Dornenor.Particles;
using Dornenor.Rendering;
using Dornenor.TileStates;

namespace Dornenor.Effects
{
    internal sealed class GrownPlantEffect : IEffect
    {
        private ParticleSource _particles;
        private Vector3D _offset;
        private bool _completed;
        /// <summary>
        /// Set once in the constructor: false only when particle or offset setup threw.
        /// </summary>
        private readonly bool _valid;

        public GrownPlantEffect(DirtTileStateEntityPainter painter, Blob data)
        {
            try
            {
                if (data == null || !data.Contains("particles") || string.IsNullOrEmpty(data.GetString("particles")))
                {
                    // A null blob, a missing "particles" key or an empty code all fall back to the
                    // painter's own source.
                    _particles = painter.GrownPlantParticles;
                }
                else
                {
                    _particles = new ParticleSource(GameContext.ParticleDatabase.GetParticle(data.GetString("particles")).ParticleData);
                }
                // The offset defaults to zero when the data is null or has no "offset".
                _offset = data == null || !data.Contains("offset") ? Vector3D.Zero : data.GetBlob("offset").GetVector3D();
                _valid = true;
            }
            catch (Exception e)
            {
                Logger.LogException(e);
                _valid = false;
            }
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
            return !_valid || _completed;
        }

        public void Render(Entity entity, EntityPainter painter, Timestep renderTimestep, DeviceContext graphics, ref Matrix4F matrix, Vector3D renderOrigin, Vector3D position, RenderMode renderMode)
        {
            if (!_valid) return;
            if (renderMode == RenderMode.Normal)
            {
                DirtTileStateEntityLogic dirtTileStateEntityLogic = (DirtTileStateEntityLogic)entity.Logic;
                // The particles are placed at the tile location plus the configured offset plus
                // the tile's own TileOffset.
                _particles.Offset = dirtTileStateEntityLogic.Location.ToVector3D() + _offset + dirtTileStateEntityLogic.TileOffset().ToVector3D();
                _particles.Render(renderTimestep, renderMode);
                // The effect completes after its first Normal pass, so it renders the source only
                // once.
                _completed = true;
            }
        }
    }

    internal sealed class GrownPlantEffectBuilder : IEffectBuilder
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
            // The painter must be a DirtTileStateEntityPainter; the constructor reads its
            // GrownPlantParticles.
            return new GrownPlantEffect((DirtTileStateEntityPainter)painter, data);
        }

        public static string KindCode()
        {
            return "dornenor.effect.GrownPlantParticles";
        }
    }
}
