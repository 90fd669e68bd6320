/*
 * Plays sound variants for one volume group and tracks their live instances. Emit checks that the
 * group is enabled, counts a pending load and hands the definition to the sound manager.
 * PlayInstance then starts a fetched Sound: it applies the cut-off distance, sampled volume and
 * pitch, and 3D placement, then queues the instance. UpdateListener, called by the Render methods
 * and by AmbiencePlayer.Update, cycles through the queue. It refreshes playing instances, keeps
 * paused ones, releases finished ones and rebuilds the emitting count. Dispose only marks the
 * emitter and passes it to the sound manager's dispose list.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework.Audio;
using Plukit.Base;
using Dornenor.Core;
using Dornenor.Rendering;

namespace Dornenor.Sound {
    /// <summary>
    /// One live playback. The sampled volume and pitch factors are kept so the final values can be
    /// recomputed when the emitter or master volumes change.
    /// </summary>
    internal struct SoundInstance {
        public SoundDefinition SoundDefinition;
        public Sound Sound;
        public SoundEffectInstance SoundEffectInstance;

        public float SampleVolumeFactor;
        public float SamplePitchFactor;

        public void Stop() {
            // ReSharper disable once RedundantArgumentDefaultValue
            SoundEffectInstance.Stop(true);
        }

        /// <summary>
        /// Hands the instance back to the Sound that supplied it. UpdateListener and ClearAllSounds
        /// call this once an instance is done with.
        /// </summary>
        public void Release() {
            Sound.ReleaseInstance(ref SoundEffectInstance);
        }

        public void Pause() {
            SoundEffectInstance.Pause();
        }

        public void Resume() {
            SoundEffectInstance.Resume();
        }
    }

    public sealed class SoundEmitter : IDisposable {
        private readonly Queue<SoundInstance> _soundInstances = new Queue<SoundInstance>();


        private Vector3D _emitterPosition;
        private Vector3D _renderOrigin;
        private int _gameContextRevision;
        private bool _disposed;
        /// <summary>
        /// _emitCounter counts instances found playing at the last UpdateListener plus those
        /// started since. _loadCounter counts Emit calls whose PlayInstance has not yet run.
        /// </summary>
        private int _emitCounter;
        private int _loadCounter;
        private bool _withoutOrigin;
        private bool _positionLessStereo;
        private float _volume = 1.0f;

        /// <summary>
        /// Set from outside. While true, ClearAllSounds and UpdateListener still work after
        /// Dispose, and ClearAllSounds resets it to false.
        /// </summary>
        public bool OnDisposeList;
        public float Pitch;
        private readonly SoundEmitterVolumeGroup _group;

        /// <summary>
        /// Paused instances are not counted. An emitter holding only paused sounds therefore
        /// reports false here, and AcquireEmitter can hand it out again.
        /// </summary>
        public bool IsEmitting {
            get {
                return _emitCounter != 0;
            }
        }

        public bool IsLoading {
            get {
                return _loadCounter != 0;
            }
        }

        public float Volume { 
            get {
                return _volume;
            } 
            set {
                // Stored clamped to 0..1. EmitExclusive and EmitOneOf start nothing when it is
                // exactly 0.
                _volume = value.Clamp(0.0f, 1.0f);
            }
        }

        public SoundEmitter(SoundEmitterVolumeGroup group) {
            _group = group;
        }

        /// <summary>
        /// A second Dispose throws. Clearing the sounds is left to the sound manager's dispose
        /// list, when a sound manager exists.
        /// </summary>
        public void Dispose() {
            if(_disposed) {
                throw new ObjectDisposedException("SoundEmitter");
            }
            _disposed = true;
            if(ClientContext.SoundManager != null) {
                ClientContext.SoundManager.AddToDisposeList(this);
            }
        }

        /// <summary>
        /// Stops and releases every instance and zeroes the emit count. The load count is not
        /// touched.
        /// </summary>
        internal void ClearAllSounds() {
            if(_disposed && !OnDisposeList) {
                throw new ObjectDisposedException("SoundEmitter");
            }
            foreach(var inst in _soundInstances) {
                inst.Stop();
                inst.Release();
            }
            if(_soundInstances.Count > 0) {
                _soundInstances.Clear();
            }
            _emitCounter = 0;
            OnDisposeList = false;
        }

        public void Stop(string code) {
            if(_disposed) {
                throw new ObjectDisposedException("SoundEmitter");
            }
            // Instances of every variant of the code are stopped.
            var soundDefinitions = GameContext.SoundDatabase.GetList(code);
            // Matching is by reference against the database's variant list. Stopped instances stay
            // queued until the next UpdateListener releases them.
            foreach(var instance in _soundInstances) {
                for(var i = 0; i < soundDefinitions.Count; i++) {
                    if(ReferenceEquals(instance.SoundDefinition, soundDefinitions[i])) {
                        instance.Stop();
                        break;
                    }
                }
            }
        }

        public void PauseAll() {
            if(_disposed) {
                throw new ObjectDisposedException("SoundEmitter");
            }

            foreach(var inst in _soundInstances) {
                inst.Pause();
            }
        }

        public void ResumeAll() {
            if(_disposed) {
                throw new ObjectDisposedException("SoundEmitter");
            }

            foreach(var inst in _soundInstances) {
                inst.Resume();
            }
        }

        /// <summary>
        /// Applies the new emitter volume to live instances at once instead of waiting for
        /// UpdateListener.
        /// </summary>
        public void SetVolume(float volume) {
            if(_disposed) {
                throw new ObjectDisposedException("SoundEmitter");
            }

            Volume = volume;
            foreach(var inst in _soundInstances) {
                inst.SoundEffectInstance.Volume = DetermineVolume(inst.SampleVolumeFactor);
            }
        }

        public void Emit(string code) {
            Emit(GameContext.SoundDatabase.GetSoundDefinition(code));
        }

        public void Emit(SoundDefinition which) {
            if(_disposed) {
                throw new ObjectDisposedException("SoundEmitter");
            }

            // A disabled group silently drops the emit before the load counter is raised. An
            // unknown group value throws.
            switch(_group) {
            case SoundEmitterVolumeGroup.Sounds: {
                    if(!ClientContext.SoundManager.SoundEmitterEnabled()) {
                        return;
                    }

                    break;
                }

            case SoundEmitterVolumeGroup.Ambience: {
                    if(!ClientContext.SoundManager.AmbienceEnabled()) {
                        return;
                    }

                    break;
                }

            case SoundEmitterVolumeGroup.Music: {
                    if(!ClientContext.SoundManager.MusicEnabled()) {
                        return;
                    }

                    break;
                }

            default: {
                    throw new ArgumentOutOfRangeException();
                }
            }

            // PlayInstance brings this counter back down on every path, or resets it to zero when
            // the sound manager reports an error.
            _loadCounter++;
            ClientContext.SoundManager.FetchSoundAndQueueAction(which, this);
        }

        internal void PlayInstance(SoundDefinition soundDefinition, Sound sound) {
            if(_withoutOrigin) {
                // Without an origin, the position is already relative to the listener, so its
                // length is the distance. Example: a heading of length 40 with a cut-off of 32
                // drops the sound. Position-less stereo skips the check.
                if(_emitterPosition.Length() > soundDefinition.EmitterCutOffDistance) {
                    _loadCounter--;
                    return;
                }
            } else if(!_positionLessStereo) {
                if((_emitterPosition - _renderOrigin).Length() > soundDefinition.EmitterCutOffDistance) {
                    _loadCounter--;
                    return;
                }
            }

            var inst = sound.AcquireInstance();
            // When no instance is available and the sound manager is errored, both counters are
            // reset. Otherwise only this load is abandoned.
            if(inst == null) {
                if(ClientContext.SoundManager.IsErrored()) {
                    _loadCounter = 0;
                    _emitCounter = 0;
                    return;
                }

                _loadCounter--;
                return;
            }

            var emitter = soundDefinition.Emitter;

            // ReSharper disable CompareOfFloatsByEqualityOperator
            var volumeFactor = soundDefinition.RandomVolume == Vector2F.Zero ?
                soundDefinition.Volume :
                GameContext.RandomSource.NextFloat(soundDefinition.RandomVolume.X, soundDefinition.RandomVolume.Y);

            // A zero RandomVolume or RandomPitch means no range. Volume then uses the fixed
            // Volume, and pitch adds nothing to the emitter's Pitch.
            var pitchFactor = soundDefinition.RandomPitch == Vector2F.Zero ?
                0 :
                GameContext.RandomSource.NextFloat(soundDefinition.RandomPitch.X, soundDefinition.RandomPitch.Y);

            inst.Volume = DetermineVolume(volumeFactor);
            inst.Pitch = DeterminePitch(pitchFactor);
            // Placement failures are logged and the sound still plays without the 3D update.
            // Position-less stereo never calls Apply3D.
            try {
                if(_withoutOrigin) {
                    emitter.Position = _emitterPosition.ToVector3F().ToVector3();
                    inst.Apply3D(ClientContext.SoundManager.ListenerWithoutOrigin, emitter);
                } else if(!_positionLessStereo) {
                    emitter.Position = (_emitterPosition - _renderOrigin).ToVector3F().ToVector3();
                    inst.Apply3D(ClientContext.SoundManager.Listener, emitter);
                }
            } catch(Exception e) {
                Logger.LogException("Failed to play sound.", e);
            }

            // The instance counts as emitting immediately, before the next UpdateListener recounts
            // it.
            _emitCounter++;
            _loadCounter--;

            ClientContext.SoundManager.EnsureSound(soundDefinition);
            inst.Play();
            // Queued with its sampled factors so UpdateListener and SetVolume can recompute volume
            // and pitch later.
            _soundInstances.Enqueue(
                new SoundInstance {
                    SoundDefinition = soundDefinition,
                    Sound = sound,
                    SoundEffectInstance = inst,
                    SampleVolumeFactor = volumeFactor,
                    SamplePitchFactor = pitchFactor
                });
        }

        /// <summary>
        /// Starts only when nothing is playing or loading and the volume is not 0. True means Emit
        /// was called, even if Emit then drops the sound because the group is disabled.
        /// </summary>
        public bool EmitExclusive(string soundCode) {
            if(_disposed) {
                throw new ObjectDisposedException("SoundEmitter");
            }
            if(IsEmitting || IsLoading) {
                return false;
            }
            if(Volume == 0) {
                return false;
            }
            Emit(soundCode);
            return true;
        }

        public void EmitOneOf(string soundCode) {
            if(_disposed) {
                throw new ObjectDisposedException("SoundEmitter");
            }
            if(Volume == 0) {
                return;
            }
            var soundDefinitions = GameContext.SoundDatabase.GetList(soundCode);
            // Picks a variant uniformly, the same choice Emit(string) makes through
            // GetSoundDefinition.
            var index = GameContext.RandomSource.Next(soundDefinitions.Count);

            var choice = soundDefinitions[index];
            Emit(choice);
        }

        public bool EmitOneOfExclusive(string soundCodes) {
            if(_disposed) {
                throw new ObjectDisposedException("SoundEmitter");
            }
            if(IsEmitting || IsLoading) {
                return false;
            }
            if(Volume == 0) {
                return false;
            }
            EmitOneOf(soundCodes);
            return true;
        }

        public void StopAll() {
            if(_disposed) {
                throw new ObjectDisposedException("SoundEmitter");
            }

            // Stopped instances stay queued until the next UpdateListener releases them.
            foreach(var inst in _soundInstances) {
                inst.Stop();
            }
        }

        public void UpdateListener() {
            if(_disposed && !OnDisposeList) {
                throw new ObjectDisposedException("SoundEmitter");
            }

            // When GameContext.ReloadRevision differs from the last value seen, every instance is
            // stopped and released before the recount.
            if(!(GameContext.ReloadRevision == _gameContextRevision)) {
                _gameContextRevision = GameContext.ReloadRevision;
                ClearAllSounds();
            }

            // The count is rebuilt below from the instances that are still playing.
            _emitCounter = 0;

            if(_soundInstances.Count > 0) {
                var count = _soundInstances.Count;
                // Dequeues exactly the original count and puts survivors back at the end, so each
                // instance is visited once and order is kept. Released instances drop out.
                for(var i = 0; i < count; i++) {
                    var item = _soundInstances.Dequeue();
                    var soundDefinition = item.SoundDefinition;
                    var inst = item.SoundEffectInstance;
                    var instState = inst.State;
                    if(instState == SoundState.Playing) {
                        var volume = DetermineVolume(item.SampleVolumeFactor);
                        // Volume and pitch are only written when they changed, for example after a
                        // master volume change.
                        if(volume != inst.Volume) {
                            inst.Volume = volume;
                        }

                        var pitch = DeterminePitch(item.SamplePitchFactor);
                        if(pitch != inst.Pitch) {
                            inst.Pitch = pitch;
                        }
                        var emitter = soundDefinition.Emitter;
                        try {
                            if(_withoutOrigin) {
                                emitter.Position = _emitterPosition.ToVector3F().ToVector3();
                                inst.Apply3D(ClientContext.SoundManager.ListenerWithoutOrigin, emitter);
                            } else if(!_positionLessStereo) {
                                emitter.Position = (_emitterPosition - _renderOrigin).ToVector3F().ToVector3();
                                inst.Apply3D(ClientContext.SoundManager.Listener, emitter);
                            }
                        } catch(Exception e) {
                            Logger.LogException("Failed to play sound.", e);
                        }
                        _emitCounter++;
                        _soundInstances.Enqueue(item);
                    } else if(instState == SoundState.Paused) {
                        // Paused instances are kept so ResumeAll can resume them.
                        _soundInstances.Enqueue(item);
                    } else {
                        // Instances that are stopped are released.
                        item.Release();
                    }
                }
            }

        }
        /// <summary>
        /// Multiplies the sampled factor by the group's master volume, this emitter's volume and
        /// the overall master volume, then raises the product to Constants.VolumeCurveExponent.
        /// Example: factor 0.8, group master 1.0, emitter volume 0.5 and master 1.0 give 0.4 raised
        /// to that power.
        /// </summary>
        private float DetermineVolume(float sampleVolumeFactor) {
            switch(_group) {
            case SoundEmitterVolumeGroup.Sounds:
                sampleVolumeFactor *= ClientContext.SoundManager.SoundMasterVolume;
                break;
            case SoundEmitterVolumeGroup.Ambience:
                sampleVolumeFactor *= ClientContext.SoundManager.AmbienceMasterVolume;
                break;
            case SoundEmitterVolumeGroup.Music:
                sampleVolumeFactor *= ClientContext.SoundManager.MusicMasterVolume;
                break;
            default:
                throw new ArgumentOutOfRangeException();
            }

            return (float)Math.Pow(sampleVolumeFactor * _volume * ClientContext.SoundManager.MasterVolume, Constants.VolumeCurveExponent);
        }
        /// <summary>
        /// Adds the sampled factor to the emitter-wide Pitch without clamping. Example: Pitch 0.3
        /// with a factor of 0.8 gives 1.1.
        /// </summary>
        private float DeterminePitch(float samplePitchFactor) {
            return Pitch + samplePitchFactor;
        }

        /// <summary>
        /// Stores a world position relative to renderOrigin, then refreshes all live instances at
        /// once through UpdateListener. Only RenderMode.Normal is accepted.
        /// </summary>
        public void Render(Vector3D position, Vector3D renderOrigin, RenderMode renderMode) {
            if(_disposed) {
                throw new ObjectDisposedException("SoundEmitter");
            }
            if(renderMode != RenderMode.Normal) {
                throw new Exception("renderMode != RenderMode.Normal " + renderMode);
            }
            _emitterPosition = position;
            _renderOrigin = renderOrigin;
            _withoutOrigin = false;
            _positionLessStereo = false;
            UpdateListener();
        }

        /// <summary>
        /// The heading is used directly as the offset from ListenerWithoutOrigin. The origin is set
        /// to NaN because this mode never reads it.
        /// </summary>
        public void RenderWithoutOrigin(Vector3D heading, RenderMode renderMode) {
            if(_disposed) {
                throw new ObjectDisposedException("SoundEmitter");
            }
            if(renderMode != RenderMode.Normal) {
                throw new Exception("renderMode != RenderMode.Normal " + renderMode);
            }
            _emitterPosition = heading;
            _renderOrigin = Vector3D.NaN;
            _withoutOrigin = true;
            _positionLessStereo = false;
            UpdateListener();
        }

        /// <summary>
        /// Keeps the stored position but turns off both the cut-off check and 3D placement, so
        /// instances play as plain stereo.
        /// </summary>
        public void RenderPositionLessStereo(RenderMode renderMode) {
            if(_disposed) {
                throw new ObjectDisposedException("SoundEmitter");
            }
            if(renderMode != RenderMode.Normal) {
                throw new Exception("renderMode != RenderMode.Normal " + renderMode);
            }
            _withoutOrigin = false;
            _positionLessStereo = true;
            UpdateListener();
        }
    }
}
