/*
 * Drives the ambience packs that are currently playing. Each Update first refreshes every pooled
 * emitter, then runs one AmbienceSource per pack to decide whether a new random track starts.
 * Sources draw emitters through AcquireEmitter, which reuses an idle one or grows the pool. The
 * pause flag is only passed to the sources, so it stops new tracks from starting but does not
 * touch tracks already playing.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;

namespace Dornenor.Sound {
    public class AmbiencePlayer : IDisposable {
        private readonly List<SoundEmitter> _soundEmitters = new List<SoundEmitter>();
        /// <summary>
        /// There is one source per definition. It is created the first time the pack is seen and
        /// kept after the pack leaves the list, so a pack that returns keeps its old play schedule.
        /// </summary>
        private readonly Dictionary<AmbienceDefinition, AmbienceSource> _sources = new Dictionary<AmbienceDefinition, AmbienceSource>();
        private bool _paused;

        public void Dispose() {
            foreach(var emitter in _soundEmitters)
                emitter.Dispose();
        }

        public void Update(GameTime gameTime, List<AmbienceDefinition> ambiences) {
            foreach(var emitter in _soundEmitters) {
                emitter.UpdateListener();
            }

            foreach(var ambience in ambiences) {
                AmbienceSource source;

                if(_sources.TryGetValue(ambience, out source) == false) {
                    source = new AmbienceSource(ambience);
                    _sources.Add(ambience, source);
                }

                source.Update(gameTime, this, _paused);
            }
        }

        public SoundEmitter AcquireEmitter() {
            SoundEmitter emitter = null;
            foreach(var e in _soundEmitters) {
                if(e.IsEmitting == false) {
                    emitter = e;
                    break;
                }
            }

            if(emitter == null) {
                emitter = new SoundEmitter(SoundEmitterVolumeGroup.Ambience);
                _soundEmitters.Add(emitter);
            }

            return emitter;
        }

        public void SetPausedState(bool isGamePaused) {
            _paused = isGamePaused;
        }

    }
}
