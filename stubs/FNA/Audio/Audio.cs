// Stand-in for FNA's Microsoft.Xna.Framework.Audio SoundEffect, SoundEffectInstance,
// AudioEmitter, AudioListener, SoundState and AudioChannels. Nothing reaches a sound device:
// effects keep their PCM data and settings, and an instance counts as playing for as long as
// its sound would last (at its pitch) unless it loops, is paused or is stopped.
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace Microsoft.Xna.Framework.Audio {
    public enum SoundState {
        Playing,
        Paused,
        Stopped
    }

    public enum AudioChannels {
        Mono = 1,
        Stereo = 2
    }

    public class AudioEmitter {
        public AudioEmitter() {
            DopplerScale = 1f;
            Forward = Vector3.Forward;
            Up = Vector3.Up;
        }

        public float DopplerScale { get; set; }
        public Vector3 Forward { get; set; }
        public Vector3 Position { get; set; }
        public Vector3 Up { get; set; }
    }

    public class AudioListener {
        public AudioListener() {
            Forward = Vector3.Forward;
            Up = Vector3.Up;
        }

        public Vector3 Forward { get; set; }
        public Vector3 Position { get; set; }
        public Vector3 Up { get; set; }
    }

    public sealed class SoundEffect : IDisposable {
        private static float masterVolume = 1f;

        private readonly byte[] buffer;

        public SoundEffect(byte[] buffer, int offset, int count, int sampleRate, AudioChannels channels, int loopStart, int loopLength) {
            if (buffer == null) {
                throw new ArgumentNullException("buffer");
            }
            if (offset < 0 || count < 0 || offset + count > buffer.Length) {
                throw new ArgumentOutOfRangeException("count");
            }
            if (sampleRate <= 0) {
                throw new ArgumentOutOfRangeException("sampleRate");
            }
            if (channels != AudioChannels.Mono && channels != AudioChannels.Stereo) {
                throw new ArgumentOutOfRangeException("channels");
            }
            this.buffer = new byte[count];
            Buffer.BlockCopy(buffer, offset, this.buffer, 0, count);
            SampleRate = sampleRate;
            Channels = channels;
            LoopStart = loopStart;
            LoopLength = loopLength;
            Name = string.Empty;
            Duration = TimeSpan.FromSeconds((double)count / (2 * (int)channels * sampleRate));
        }

        public static float MasterVolume {
            get { return masterVolume; }
            set {
                if (value < 0f || value > 1f) {
                    throw new ArgumentOutOfRangeException("value");
                }
                masterVolume = value;
            }
        }

        public TimeSpan Duration { get; private set; }
        public string Name { get; set; }
        public bool IsDisposed { get; private set; }
        public int SampleRate { get; private set; }
        public AudioChannels Channels { get; private set; }
        public int LoopStart { get; private set; }
        public int LoopLength { get; private set; }

        public SoundEffectInstance CreateInstance() {
            if (IsDisposed) {
                throw new ObjectDisposedException("SoundEffect");
            }
            return new SoundEffectInstance(this);
        }

        public void Dispose() {
            IsDisposed = true;
        }
    }

    public class SoundEffectInstance : IDisposable {
        private readonly SoundEffect parent;
        private readonly Stopwatch clock = new Stopwatch();
        private SoundState state = SoundState.Stopped;
        private float volume = 1f;
        private float pitch;

        internal SoundEffectInstance(SoundEffect parent) {
            this.parent = parent;
        }

        public bool IsDisposed { get; private set; }
        public bool IsLooped { get; set; }

        public float Volume {
            get { return volume; }
            set {
                if (value < 0f) {
                    throw new ArgumentOutOfRangeException("value");
                }
                volume = value;
            }
        }

        /// <summary>-1 (an octave down) to 1 (an octave up).</summary>
        public float Pitch {
            get { return pitch; }
            set { pitch = MathHelper.Clamp(value, -1f, 1f); }
        }

        /// <summary>Playing until the sound's length, scaled by pitch, has passed on the clock.</summary>
        public SoundState State {
            get {
                if (state == SoundState.Playing && !IsLooped && parent != null) {
                    double seconds = parent.Duration.TotalSeconds / Math.Pow(2.0, pitch);
                    if (clock.Elapsed.TotalSeconds >= seconds) {
                        clock.Reset();
                        state = SoundState.Stopped;
                    }
                }
                return state;
            }
        }

        public virtual void Play() {
            AssertNotDisposed();
            if (State == SoundState.Playing) {
                return;
            }
            if (state == SoundState.Paused) {
                Resume();
                return;
            }
            clock.Restart();
            state = SoundState.Playing;
        }

        public void Pause() {
            AssertNotDisposed();
            if (State == SoundState.Playing) {
                clock.Stop();
                state = SoundState.Paused;
            }
        }

        public void Resume() {
            AssertNotDisposed();
            if (state == SoundState.Paused) {
                clock.Start();
                state = SoundState.Playing;
            } else if (State == SoundState.Stopped) {
                Play();
            }
        }

        public void Stop() {
            Stop(true);
        }

        public void Stop(bool immediate) {
            clock.Reset();
            state = SoundState.Stopped;
        }

        /// <summary>
        /// Only the null checks happen here: this stub changes no volume or panning from the
        /// listener and emitter, whereas FNA uses them to position the sound in 3D.
        /// </summary>
        public void Apply3D(AudioListener listener, AudioEmitter emitter) {
            if (listener == null) {
                throw new ArgumentNullException("listener");
            }
            if (emitter == null) {
                throw new ArgumentNullException("emitter");
            }
        }

        public void Apply3D(AudioListener[] listeners, AudioEmitter emitter) {
            if (listeners == null) {
                throw new ArgumentNullException("listeners");
            }
            if (listeners.Length == 0) {
                throw new ArgumentOutOfRangeException("listeners");
            }
            foreach (AudioListener listener in listeners) {
                Apply3D(listener, emitter);
            }
        }

        public void Dispose() {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing) {
            if (!IsDisposed) {
                Stop(true);
                IsDisposed = true;
            }
        }

        private void AssertNotDisposed() {
            if (IsDisposed) {
                throw new ObjectDisposedException("SoundEffectInstance");
            }
        }
    }
}
