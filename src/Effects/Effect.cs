/*
 * Plays the particles and sounds listed in an EffectDefinition, either once in Trigger mode or
 * continuously in Sustain mode. The constructor creates one particle source per particle code and
 * one sound emitter per sound code, optionally pinned to an absolute position taken from the data
 * blob. The first Normal Render applies the definition's per-entity adjustments (tile offsets,
 * tile colors, dock rotation) and starts the sounds and the emote. Later passes keep rendering the
 * particles and, in Trigger mode, recompute completion. Pause, Resume and Stop act on the emitters
 * and on the flag that makes Render skip. EffectBuilder simply constructs this class from the
 * definition, mode and data.
 */
using Plukit.Base;
using Dornenor.Draw;
using Dornenor.Logic;
using Dornenor.Particles;
using Dornenor.Player;
using Dornenor.Rendering;
using Dornenor.Sound;
using Dornenor.TileStates;
using Dornenor.TileStates.Docks;

namespace Dornenor.Effects
{
    internal sealed class Effect : IEffect
    {
        private readonly ParticleSource[] _particles;
        /// <summary>
        /// Indexed in parallel with _definition.Sounds, so emitter i plays sound code i.
        /// </summary>
        private SoundEmitter[] _soundEmitters;
        private bool _completed;
        /// <summary>
        /// Guards the one-time setup in Render, which needs the entity and painter that the
        /// constructor does not receive.
        /// </summary>
        private bool _initialized;
        private bool _stopped;

        private readonly EffectDefinition _definition;
        private readonly EffectMode _mode;
        /// <summary>
        /// Set only when data has "position". When set, particles and sounds use this position
        /// instead of the entity-relative position passed to Render.
        /// </summary>
        private Vector3F? _absolutePosition;

        public Effect(EffectDefinition definition, EffectMode mode, Blob data)
        {
            _definition = definition;
            _mode = mode;
            if (data.Contains("position")) {
                _absolutePosition = new Vector3F?(data.GetBlob("position").GetVector3F());
            }

            _particles = new ParticleSource[definition.Particles.Length];
            for (int index = 0; index < _particles.Length; ++index)
            {
                ParticleDefinition particle = GameContext.ParticleDatabase.GetParticle(definition.Particles[index]);
                _particles[index] = new ParticleSource(particle.ParticleData);

                // Sustain sets EmitDuration to 0. Trigger mode instead requires a nonzero
                // EmitDuration from the particle data and throws otherwise, because its completion
                // waits for every source to report Completed.
                if (_mode == EffectMode.Sustain)
                {
                    _particles[index].EmitDuration = 0.0f;
                }
                else
                {
                    if (_particles[index].EmitDuration == 0.0f)
                        throw new System.Exception("Particles with no EmitDuration are not valid for triggered effects.");
                }

                // The absolute position is added to the source's Position once, here. Render then
                // leaves Offset unchanged for these sources.
                if (_absolutePosition.HasValue) _particles[index].Position += _absolutePosition.Value;
            }

            _soundEmitters = new SoundEmitter[definition.Sounds.Length];
            for (int index = 0; index < _soundEmitters.Length; ++index)
                _soundEmitters[index] = new SoundEmitter(SoundEmitterVolumeGroup.Sounds);
        }

        public void Dispose()
        {
            // _soundEmitters is nulled after disposal, so a second Dispose returns here. Pause,
            // Resume and Stop test for null for the same reason.
            if (_soundEmitters == null)
                return;
            foreach (SoundEmitter soundEmitter in _soundEmitters)
                soundEmitter.Dispose();
            _soundEmitters = null;
        }

        public void Pause()
        {
            if (_soundEmitters != null)
            {
                foreach (SoundEmitter soundEmitter in _soundEmitters)
                    soundEmitter.PauseAll();
            }
            // Render returns early while _stopped is set, and Resume clears it.
            _stopped = true;
        }

        public void Resume()
        {
            if (_soundEmitters != null)
            {
                foreach (SoundEmitter soundEmitter in _soundEmitters)
                    soundEmitter.ResumeAll();
            }
            _stopped = false;
        }

        public void Stop()
        {
            if (_soundEmitters != null)
            {
                foreach (SoundEmitter soundEmitter in _soundEmitters)
                    soundEmitter.StopAll();
            }
            // Stop marks the effect completed in both modes, although Completed still throws for
            // Sustain.
            this._completed = true;
            this._stopped = true;
        }

        public bool Completed()
        {
            // A Sustain effect never reports completion; it ends only through Stop.
            if (_mode == EffectMode.Sustain)
                throw new System.Exception("Can not be completed while in Sustain mode");
            return this._completed;
        }

        public void Render(Entity entity, EntityPainter painter, Timestep renderTimestep, DeviceContext graphics, ref Matrix4F matrix, Vector3D renderOrigin, Vector3D position, RenderMode renderMode)
        {
            // A completed Trigger effect draws nothing more. Sustain ignores _completed here and
            // stops drawing only when _stopped is set.
            if (_stopped || (this._mode == EffectMode.Trigger && this._completed))
                return;
            if (renderMode == RenderMode.Normal)
            {
                // Tile offsets are added to the position on every pass, before sounds and
                // particles use it. Each flag assumes entity.Logic has the cast type.
                if (_definition.DirtTileOffset)
                {
                    DirtTileStateEntityLogic dirtTileStateEntityLogic = (DirtTileStateEntityLogic)entity.Logic;
                    position += dirtTileStateEntityLogic.TileOffset().ToVector3D();
                }
                if (_definition.ObjectTileStateOffset)
                {
                    ObjectTileStateEntityLogic tileStateEntityLogic = (ObjectTileStateEntityLogic)entity.Logic;
                    position += tileStateEntityLogic.TileOffset().ToVector3D();
                }

                for (int index = 0; index < _soundEmitters.Length; ++index)
                {
                    // Emitters follow the absolute position if one was given, otherwise the
                    // adjusted entity position, updated on every pass.
                    if (_absolutePosition.HasValue) _soundEmitters[index].Render(_absolutePosition.Value.ToVector3D(), renderOrigin, renderMode);
                    else _soundEmitters[index].Render(position, renderOrigin, renderMode);
                }

                // The color flags are applied in this order, so if several are set the later one
                // wins. For example, ObjectTileStateColor overrides DirtTileColor.
                if (!this._initialized)
                {
                    if (_definition.DirtTileColor)
                    {
                        IDirtLogic drityTileStateEntityLogic = (IDirtLogic)entity.Logic;
                        Microsoft.Xna.Framework.Color color = drityTileStateEntityLogic.InteractParticleColor();
                        for (int index = 0; index < _particles.Length; ++index)
                        {
                            _particles[index].Color = color;
                        }
                    }
                    if (_definition.DirtTilePlantInteractParticleColor)
                    {
                        IDirtLogic drityTileStateEntityLogic = (IDirtLogic)entity.Logic;
                        Microsoft.Xna.Framework.Color color = drityTileStateEntityLogic.PlantInteractParticleColor();
                        for (int index = 0; index < _particles.Length; ++index)
                        {
                            _particles[index].Color = color;
                        }
                    }
                    if (_definition.ObjectTileStateColor)
                    {
                        ObjectTileStateEntityLogic drityTileStateEntityLogic = (ObjectTileStateEntityLogic)entity.Logic;
                        Microsoft.Xna.Framework.Color color = drityTileStateEntityLogic.InteractParticleColor();
                        for (int index = 0; index < _particles.Length; ++index)
                        {
                            _particles[index].Color = color;
                        }
                    }
                    if (_definition.DockTileRotation)
                    {
                        DockTileStateEntityLogic dirtTileStateEntityLogic = (DockTileStateEntityLogic)entity.Logic;
                        float rotation = dirtTileStateEntityLogic.GetRotationInRadians();
                        for (int index = 0; index < _particles.Length; ++index)
                        {
                            _particles[index].PositionRotation = rotation;
                        }
                    }

                    for (int index = 0; index < _soundEmitters.Length; ++index)
                    {
                        // Each emitter starts its sound once, here; later passes only update its
                        // position.
                        _soundEmitters[index].EmitOneOfExclusive(_definition.Sounds[index]);
                    }
                    // An emote is started on the painter only when the definition names one.
                    if (_definition.Emote != "")
                    {
                        painter.StartEmote(entity, renderTimestep, GameContext.EmoteDatabase.Get(_definition.Emote));
                    }
                    this._initialized = true;
                }
                for (int index = 0; index < _particles.Length; ++index)
                {
                    // Without an absolute position, Offset tracks the entity's adjusted position
                    // on every pass.
                    if (!_absolutePosition.HasValue) _particles[index].Offset = position;
                    _particles[index].Render(renderTimestep, renderMode);
                }

                // A Trigger effect completes only when every particle source has completed and no
                // emitter is still emitting. With no particles and no sounds, it completes on its
                // first Normal pass.
                if (_mode == EffectMode.Trigger)
                {
                    bool allDone = true;
                    for (int index = 0; index < _particles.Length; ++index)
                    {
                        allDone &= _particles[index].Completed();
                    }
                    for (int index = 0; index < _soundEmitters.Length; ++index)
                    {
                        allDone &= !_soundEmitters[index].IsEmitting;
                    }
                    this._completed = allDone;
                }
            }
        }
    }

    internal sealed class EffectBuilder : IEffectBuilder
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
            // Only the definition, mode and data are used; step, entity, painter and facade are
            // ignored.
            return new Effect(definition, mode, data);
        }

        public static string KindCode()
        {
            return "dornenor.effect.builder.Effect";
        }
    }
}
