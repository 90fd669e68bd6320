/*
 * Schedules one ambience pack. On each unpaused update past its trigger time, it picks a random
 * track and randomizes volume, pitch and distance from the pack's settings. It then places the
 * track in a random direction on a pooled emitter and sets the next trigger.
 */
using Microsoft.Xna.Framework;
using Plukit.Base;
using Dornenor.Core;
using Dornenor.Rendering;

namespace Dornenor.Sound {
    internal class AmbienceSource {
        private readonly AmbienceDefinition _ambience;

        /// <summary>
        /// Game time in milliseconds at which the next track may start. It begins at zero, so the
        /// first unpaused update plays at once.
        /// </summary>
        private double _nextPlayTrigger;

        public AmbienceSource(AmbienceDefinition ambience) {
            _ambience = ambience;
        }

        public void Update(GameTime gameTime, AmbiencePlayer player, bool paused) {
            var time = gameTime.TotalGameTime.TotalMilliseconds;

            if (paused == false && time >= _nextPlayTrigger) {
                var random = GameContext.RandomSource;
                var count = _ambience.AmbienceTracks.Count;
                // Next(0) returns 0, so a pack with no registered tracks has nothing to play.
                if (count == 0) {
                    // The trigger is left unchanged, so this check repeats on every update until
                    // the pack has tracks.
                    return;
                }
                var index = random.Next(count);

                var track = _ambience.AmbienceTracks[index];

                // calculate the random volume, unity is 0.0-1.0
                var volume = _ambience.Volume + ((float)random.NextDouble() * 2.0f - 1.0f) * _ambience.VolumeVariance;


                // calculate the random pitch, range is -1.0-1.0
                var pitch = ((float)random.NextDouble() * 2.0f - 1.0f) * _ambience.PitchVariance;

                // Ensure range
                volume = MathHelper.Clamp(volume, 0.0f, 1.0f);
                // Example: volume 0.8 with variance 0.3 draws from 0.5 to 1.1, and the clamp caps
                // the top at 1.0.
                pitch = MathHelper.Clamp(pitch, -1.0f, 1.0f);

                // calculate a random distance
                var distance = _ambience.Distance + (random.NextDouble() * _ambience.DistanceVariance);

                var emitter = player.AcquireEmitter();

                emitter.Volume = volume * ClientContext.SoundManager.AmbienceMasterVolume *
                    ClientContext.SoundManager.MasterVolume;
                emitter.Pitch = pitch;
                // apply a random direction
                var position = random.NextNormalizedVector3D();
                // The unit vector's Y in -1..1 becomes -0.15..0.45, so sounds sit flatter around
                // the listener and lean upwards before the distance scaling.
                position.Y *= 0.3;
                position.Y += 0.15;
                emitter.RenderWithoutOrigin(position * distance, RenderMode.Normal);

                emitter.Emit(track);

                // chooses a new interval
                var interval = _ambience.Frequency + random.Next(-_ambience.FreqVariance, _ambience.FreqVariance);
                // Example: frequency 10000 with variance 2000 schedules the next track roughly 8
                // to 12 seconds after this one started.
                _nextPlayTrigger = time + interval;
            }
        }
    }
}
