/*
 * Builds particle effects from a blob that names a particle code, with an optional fixed position,
 * color and spread multiplier. The builder holds no state. Each Instance call sets up a particle
 * source at once. Any failure while reading the blob or looking up the particle is logged and
 * leaves the effect invalid; an invalid effect reports completed and draws nothing. Without a
 * position, the source follows the entity on each normal-mode render.
 */
using System;
using Plukit.Base;
using Dornenor.Logic;
using Dornenor.Particles;
using Dornenor.Rendering;

namespace Dornenor.Effects
{
    public sealed class EmitParticlesEffectBuilder : IEffectBuilder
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
            return new EmitParticlesEffect(step, entity, painter, facade, data);
        }

        public static string KindCode()
        {
            return "dornenor.effect.EmitParticleEffect";
        }

        sealed class EmitParticlesEffect : IEffect
        {
            private ParticleSource _particleSource;
            /// <summary>
            /// True when the data gave a fixed position. Otherwise Render moves the source to the
            /// entity every frame.
            /// </summary>
            private readonly bool _absolutePosition;
            /// <summary>
            /// False when construction threw. In that case _particleSource may be null, so this
            /// flag guards every use of it.
            /// </summary>
            private readonly bool _valid;
            
            public EmitParticlesEffect(Timestep step, Entity entity, EntityPainter painter, EntityUniverseFacade facade, Blob data)
            {
                try
                {
                    this._particleSource = new ParticleSource(GameContext.ParticleDatabase.GetParticle(data.GetString("particleCode")).ParticleData);
                    this._absolutePosition = data.Contains("position");
                    if (this._absolutePosition)
                    {
                        this._particleSource.Offset = data.GetBlob("position").GetVector3D();
                    }

                    if (data.Contains("color"))
                    {
                        var color = data.GetBlob("color").GetVector3I();
                        // The Vector3I components are used as the red, green and blue of the
                        // color.
                        this._particleSource.Color = new Microsoft.Xna.Framework.Color(color.X, color.Y, color.Z);
                    }

                    if (data.Contains("sizeMult"))
                    {
                        // Scales the source's position spread. For example, a sizeMult of 2
                        // doubles it.
                        var sizeMult = (float)data.GetDouble("sizeMult");
                        this._particleSource.PositionSpread = this._particleSource.PositionSpread * sizeMult;
                    }
                    
                    this._valid = true;
                }
                catch (Exception e)
                {
                    Logger.LogException(e);
                    this._valid = false;
                }
            }

            public void Dispose()
            {

            }
            
            public bool Completed()
            {
                // An invalid effect counts as completed at once. Otherwise completion follows the
                // particle source.
                return !this._valid || this._particleSource.Completed();
            }

            public void Pause()
            {
                
            }

            public void Resume()
            {

            }

            /// <summary>
            /// Pause, Resume and Stop do nothing to the particles.
            /// </summary>
            public void Stop()
            { 

            }

            public void Render(Entity entity, EntityPainter painter, Timestep renderTimestep, Draw.DeviceContext graphics, ref Matrix4F matrix, Vector3D renderOrigin, Vector3D position, RenderMode renderMode)
            {
                if(!this._valid) return;

                // Only the normal render mode draws particles; other modes draw nothing.
                if(renderMode == RenderMode.Normal)
                {
                    if (!this._absolutePosition)
                    {
                        this._particleSource.Offset = entity.Physics.Position;
                    }
                    this._particleSource.Render(renderTimestep, renderMode);
                }
            }
        }
    }
}
