/*
 * Builds and plays a composite break effect from a serialized list of elements, each giving a
 * particle code, a color, an offset and an optional sound group. The builder only forwards to the
 * BreakMultiEffect constructor. The constructor reads every element up front, makes one particle
 * source per element, and merges elements that share a sound group into a single sound placed at
 * the mean of their offsets. Render does all the work on Normal passes. It plays the particles for
 * a fixed spawn window measured from the first rendered timestep and starts each sound once. The
 * effect reports completion only after the window has passed and no sound is still emitting or
 * loading.
 */
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Plukit.Base;
using Dornenor.Core;
using Dornenor.Draw;
using Dornenor.Logic;
using Dornenor.Particles;
using Dornenor.Rendering;
using Dornenor.Sound;

namespace Dornenor.Effects
{
    internal sealed class BreakMultiEffectBuilder : IEffectBuilder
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
            return new BreakMultiEffect(step, entity, painter, facade, data);
        }

        /// <summary>
        /// Kind forwards to this static method, so both return the same identifier string.
        /// </summary>
        public static string KindCode()
        {
            return "dornenor.effect.BreakMultiEffect";
        }
    }

    internal sealed class BreakMultiEffect : IEffect
    {
        private bool _completed;
        /// <summary>
        /// Stays at its default until the first Normal render; Render tests it with IsNull to latch
        /// the start time.
        /// </summary>
        private Timestep _start;
        private readonly List<ParticleEffectData> _particles = new List<ParticleEffectData>();
        private readonly List<SoundEffectData> _sounds = new List<SoundEffectData>();

        /// <summary>
        /// Wraps one element's particle source; Render iterates these during the spawn window.
        /// </summary>
        private class ParticleEffectData
        {
            public ParticleSource Particles;

            public ParticleEffectData(ParticleSource particles)
            {
                Particles = particles;
            }
        }

        /// <summary>
        /// One entry per distinct sound group. Position first accumulates the sum of the members'
        /// offsets and is divided by PositionSamples after the constructor loop, which leaves it
        /// holding the mean.
        /// </summary>
        private class SoundEffectData
        {
            public readonly string SoundCode;
            public readonly SoundEmitter SoundEmitter;
            /// <summary>
            /// Set on the first Normal render so each group's sound is started exactly once.
            /// </summary>
            public bool SoundPlayed;
            public Vector3D Position;
            public int PositionSamples;

            public SoundEffectData(string soundCode, Vector3D position)
            {
                SoundEmitter = new SoundEmitter(SoundEmitterVolumeGroup.Sounds);
                SoundCode = soundCode;
                Position = position;
                PositionSamples = 1;
            }
        }

        public BreakMultiEffect(Timestep step, Entity entity, EntityPainter painter, EntityUniverseFacade facade, Blob data)
        {
            // "count" defaults to 0, so a blob without it yields no particles and no sounds.
            // Elements are read from the keys "0", "1", and so on, up to count minus 1.
            long count = data.GetLong("count", 0L);
            for (int i = 0; i < count; i++)
            {
                Blob el = data.GetBlob(IntegerStrings.ToString(i));

                Vector3I color = el.GetBlob("color").GetVector3I();
                Vector3D offset = el.GetBlob("offset").GetVector3D();

                // Every source emits for InteractionParticleSpawnDuration, the same span Render
                // uses as its drawing window.
                _particles.Add(new ParticleEffectData(new ParticleSource(GameContext.ParticleDatabase.GetParticle(el.GetString("particleCode")).ParticleData)
                                    {
                                        Offset = offset,
                                        Color = new Color(color.X, color.Y, color.Z),
                                        EmitDuration = Constants.InteractionParticleSpawnDuration
                                    }));

                string soundGroup = el.GetString("damageSoundGroup");
                // Example: elements at offsets (0,0,0) and (2,0,0) with the same group collapse
                // into one entry with Position (2,0,0) and PositionSamples 2, which the loop below
                // turns into (1,0,0). An element with an empty or missing group adds no sound.
                if (!soundGroup.IsNullOrEmpty())
                {
                    bool done = false;
                    // New entries are added only when no match is found, so group codes in _sounds
                    // stay unique and at most one entry matches here.
                    foreach (SoundEffectData other in _sounds)
                    {
                        if (other.SoundCode != soundGroup) continue;
                        done = true;
                        other.Position += offset;
                        other.PositionSamples++;
                    }

                    if (!done) _sounds.Add(new SoundEffectData(soundGroup, offset));
                }
            }

            foreach (SoundEffectData other in _sounds)
            {
                // PositionSamples starts at 1 and only grows, so this division never divides by
                // zero.
                other.Position = other.Position / other.PositionSamples;
            }
        }

        public void Dispose()
        {
            foreach (SoundEffectData sound in _sounds)
                if (sound.SoundEmitter != null) sound.SoundEmitter.Dispose();
        }

        public bool Completed()
        {
            return _completed;
        }

        public void Pause() {}

        public void Resume() {}

        public void Stop() {}

        public void Render(Entity entity, EntityPainter painter, Timestep renderTimestep, DeviceContext graphics, ref Matrix4F matrix, Vector3D renderOrigin, Vector3D position, RenderMode renderMode)
        {
            if (renderMode == RenderMode.Normal)
            {
                // The window starts at the first drawn frame rather than at construction, so a
                // delay before first render does not shorten the particles.
                if (_start.IsNull()) _start = renderTimestep;

                bool complete = true;
                // While inside the window, the effect cannot complete. After the window, particles
                // are no longer rendered at all.
                if (renderTimestep - _start <= Constants.InteractionParticleSpawnDuration)
                {
                    complete = false;
                    foreach (ParticleEffectData particle in _particles)
                    {
                        particle.Particles.Render(renderTimestep, renderMode);
                    }
                }

                foreach (SoundEffectData soundData in _sounds)
                {
                    // The emitter gets the averaged position on every pass, before and after its
                    // sound starts.
                    soundData.SoundEmitter.Render(soundData.Position, renderOrigin, renderMode);
                    // The pass that starts a sound forces the effect to stay incomplete, so
                    // completion is decided on a later pass when IsEmitting and IsLoading reflect
                    // the started sound.
                    if (!soundData.SoundPlayed)
                    {
                        complete = false;
                        soundData.SoundPlayed = true;
                        soundData.SoundEmitter.EmitOneOfExclusive(soundData.SoundCode);
                    }
                    if (soundData.SoundEmitter.IsEmitting || soundData.SoundEmitter.IsLoading) complete = false;
                }

                // Completion is recomputed only on Normal passes; other render modes keep the
                // previous value.
                _completed = complete;
            }
        }
    }
}
