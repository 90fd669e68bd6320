/*
 * Loads every sound and audio emitter definition from the asset bundles and answers lookups by
 * code. Initialize clears the tables and parses all audio emitter files on the calling thread. It
 * then parses the sound files on worker tasks and merges their results in order. Emitters must
 * exist first, because each sound resolves its emitter by code while it is parsed. One sound file
 * yields a list of variants sharing one code, and the lookups return that list or pick one variant
 * at random.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Microsoft.Xna.Framework.Audio;
using Plukit.Base;
using Dornenor.Core;
using Dornenor.Modding;

namespace Dornenor.Sound {
    public sealed partial class SoundDatabase {
        // ReSharper disable once InconsistentNaming (Legacy Code)
        private readonly Dictionary<string, List<SoundDefinition>> _soundDefs = new Dictionary<string, List<SoundDefinition>>();
        /// <summary>
        /// Keyed by emitter code and filled only by ParseAudioEmitter. Sound parsing on worker
        /// tasks only reads it, through GetAudioEmitter.
        /// </summary>
        private readonly Dictionary<string, AudioEmitterEntry> _audioEmitters = new Dictionary<string, AudioEmitterEntry>();

        /// <summary>
        /// Bundles a shared AudioEmitter with two other values. Buffer is the unmanaged pointer
        /// returned when its falloff curve was prepared, which Clear frees. CutOffDistance is the
        /// distance beyond which SoundEmitter skips playback.
        /// </summary>
        public struct AudioEmitterEntry {
            public string Code;
            public AudioEmitter Emitter;
            public IntPtr Buffer;
            public double CutOffDistance;
        }

        /// <summary>
        /// Returns the stored list itself, so callers see every variant for the code;
        /// SoundEmitter.Stop, for example, matches against it by reference. An unknown code throws.
        /// </summary>
        public List<SoundDefinition> GetList(string code) {
            List<SoundDefinition> soundDefinitions;

            if(!_soundDefs.TryGetValue(code, out soundDefinitions)) {
                throw new Exception(String.Format(CultureInfo.InvariantCulture, "Unknown sound code: {0}", code));
            }

            return soundDefinitions;
        }

        public SoundDefinition GetSoundDefinition(string code) {
            List<SoundDefinition> soundDefinitions;

            if(!_soundDefs.TryGetValue(code, out soundDefinitions)) {
                throw new Exception(String.Format(CultureInfo.InvariantCulture, "Unknown sound code: {0}", code));
            }
            // Picks one variant uniformly at random. Initialize only stores lists that have at
            // least one sound, so the list is never empty here.
            return soundDefinitions[GameContext.RandomSource.Next(soundDefinitions.Count)];
        }

        public IEnumerable<SoundDefinition> GetSoundDefinitions(string code) {
            List<SoundDefinition> soundDefinitions;

            if(!_soundDefs.TryGetValue(code, out soundDefinitions)) {
                throw new Exception(String.Format(CultureInfo.InvariantCulture, "Unknown sound code: {0}", code));
            }
            return soundDefinitions;
        }

        /// <summary>
        /// Non-throwing form of GetSoundDefinitions: it returns false with a null result when the
        /// code is unknown.
        /// </summary>
        public bool TryGetSoundDefinitions(string code, out IEnumerable<SoundDefinition> results) {
            results = null;
            List<SoundDefinition> soundDefinitions;

            if(!_soundDefs.TryGetValue(code, out soundDefinitions)) {
                return false;
            }

            results = soundDefinitions;
            return true;
        }

        /// <summary>
        /// The returned AudioEmitter is the single instance stored for the code. Every sound using
        /// that code shares it, and SoundEmitter sets its Position before each use.
        /// </summary>
        public AudioEmitter GetAudioEmitter(string emitterCode, out double cutOffDistance) {
            AudioEmitterEntry emitterEntry;
            if(!_audioEmitters.TryGetValue(emitterCode, out emitterEntry)) {
                throw new Exception(String.Format(CultureInfo.InvariantCulture, "Unknown sound emitter: {0}", emitterCode));
            }
            cutOffDistance = emitterEntry.CutOffDistance;
            return emitterEntry.Emitter;
        }

        /// <summary>
        /// Runs on a worker task from Initialize and builds the variants of one .sounds file
        /// without touching _soundDefs. The caller adds the list.
        /// </summary>
        private List<SoundDefinition> ParseSounds(string resource) {
            var config = BlobResourceLoader.FetchBlob(GameContext.Resources, resource);
            var results = new List<SoundDefinition>();

            // Parameters common to all sounds defined in this file.
            var code = config.GetString("code");
            var isErrorSound = config.GetBool("isErrorSound", false);
            // Stays null when the file names no component. Otherwise one Components object is
            // shared by every sound in the file.
            Components playlistComponents = null;

            foreach(var componentBuilder in GameContext.GeneralComponentBuilders) {
                Blob componentBlob;
                if(config.TryGetBlob(componentBuilder.Key, out componentBlob)) {
                    if(playlistComponents == null) {
                        playlistComponents = new Components();
                    }
                    playlistComponents.SetTypeless(componentBuilder.Value.Instance(componentBlob));            
                }
            }

            foreach(var item in config.GetList("sounds")) {
                var conf = item.Blob();

                var fileName = conf.GetString("file");
                SoundFileType soundFileType;
                // fileType defaults to Wave. A value that is not a SoundFileType name fails the
                // load.
                if(!Enum.TryParse(conf.GetString("fileType", "Wave"), out soundFileType)) {
                    throw new Exception("Failed to parse SoundFileType: " + conf.GetString("fileType", "Wave"));
                }

                if (soundFileType == SoundFileType.Wave) {
                    // The nested ifs throw only when both the plain asset and its .csr form are
                    // missing. File types other than Wave and Ogg get no check.
                    if (!GameContext.AssetBundleManager.ContainsResource(fileName + Constants.SoundExtension))
                    if (!GameContext.AssetBundleManager.ContainsResource(fileName + Constants.SoundExtension + ".csr"))
                        throw new Exception("Missing wave asset: " + fileName + " requested by: " + resource);
                } else if (soundFileType == SoundFileType.Ogg) {
                    if (!GameContext.AssetBundleManager.ContainsResource(fileName + Constants.MusicExtension))
                    if (!GameContext.AssetBundleManager.ContainsResource(fileName + Constants.MusicExtension + ".csr"))
                        throw new Exception("Missing ogg asset: " + fileName + " requested by: " + resource);
                }

                var pitch = conf.Contains("randomPitch") ? conf.GetBlob("randomPitch").GetVector2F() : Vector2F.Zero;
                float volume = 0;
                var vol = Vector2F.Zero;
                // A sound uses either a fixed volume or a randomVolume range, never both. With no
                // randomVolume, the volume key is read without a fallback and the range stays
                // zero, which SoundEmitter reads as no range.
                if(conf.Contains("randomVolume")) {
                    if(conf.Contains("volume"))
                        throw new Exception(code + ": 'randomVolume' cannot be used with 'volume'");
                    vol = conf.GetBlob("randomVolume").GetVector2F();
                } else
                    volume = (float)conf.GetDouble("volume");

                double emitterCutOffDistance;
                // Sounds that name no emitter use the default emitter code. That code must come
                // from a loaded .audioemitter file, or GetAudioEmitter throws.
                var audioEmitter = GetAudioEmitter(conf.GetString("emitterCode", "dornenor.audioEmitter.Default"), out emitterCutOffDistance);
                var pauseTime = conf.GetDouble("pauseTime", 0.0);

                var result = new SoundDefinition(fileName, code, volume, vol, pitch, playlistComponents, audioEmitter, emitterCutOffDistance, isErrorSound, soundFileType, pauseTime);

                results.Add(result);
            }

            Blob.Deallocate(ref config);

            return results;
        }

        public void Dispose() {
            Clear();
        }

        /// <summary>
        /// Disposes each variant, frees every non-zero emitter buffer, then empties both tables, so
        /// a later Initialize starts from nothing.
        /// </summary>
        private void Clear() {
            foreach(var soundDef in _soundDefs) {
                foreach(var list in soundDef.Value)
                    list.Dispose();
            }
            _soundDefs.Clear();

            foreach(var emitter in _audioEmitters) {
                if(emitter.Value.Buffer != IntPtr.Zero)
                    System.Runtime.InteropServices.Marshal.FreeHGlobal(emitter.Value.Buffer);
            }
            _audioEmitters.Clear();
        }

        public void Initialize() {
            Clear();

            // Emitter files are parsed before any sound file because ParseSounds looks up emitters
            // by code. A failure is rethrown with the file name.
            foreach(var file in GameContext.AssetBundleManager.FindByExtension(".audioemitter")) {
                try {
                    ParseAudioEmitter(file);
                } catch(Exception exception) {
                    throw new ContentBuildException("Exception while reading audioemitter: ", file, exception);
                }
            }

            var resources = GameContext.AssetBundleManager.FindByExtension(".sounds");
            var futures = new List<Future<List<SoundDefinition>>>();
            foreach(string file in resources) {
                // ReSharper disable AccessToModifiedClosure
                var fileCapture = file;
                futures.Add(GameContext.Worker.Execute(() => {
                    try {
                        return ParseSounds(fileCapture);
                    } catch(Exception exception) {
                        throw new ContentBuildException("Exception while reading soundfile: ", fileCapture, exception);
                    }
                }));
                // ReSharper restore AccessToModifiedClosure
            }

            foreach(var future in futures) {
                // Futures are awaited in submission order while the worker is pumped. Results are
                // merged on this thread, so _soundDefs is only written here.
                GameContext.Worker.PumpWhileWaiting(future);
                var result = future.Result();
                if(result.Count <= 0) {
                    continue;
                }
                // All variants of one file share its code, so the first element names the list. An
                // empty file is skipped, and a code defined by two files throws.
                var code = result[0].Code;
                if(_soundDefs.ContainsKey(code)) {
                    throw new Exception("A sound with code: '" + code + "' has already been registered");
                }
                _soundDefs.Add(code, result);
            }
        }

        private void ParseAudioEmitter(string emitterConfigFile) {
            var config = BlobResourceLoader.FetchBlob(GameContext.Resources, emitterConfigFile);

            var code = config.GetString("code");

            var emitter = new AudioEmitter();
            // Passes the four distance/level pairs and the curve factor to
            // PrepareEmitterFalloffCurve. The pointer it returns is stored in the entry, and Clear
            // frees it when non-zero.
            IntPtr buffer = PrepareEmitterFalloffCurve(emitter,
                config.GetDouble("zeroDistance"), config.GetDouble("zeroLevel"),
                config.GetDouble("minDistance"), config.GetDouble("minLevel"),
                config.GetDouble("maxDistance"), config.GetDouble("maxLevel"),
                config.GetDouble("infDistance"), config.GetDouble("infLevel"),
                config.GetDouble("curveFactor"));
            var cutOffDistance = config.GetDouble("cutOffDistance");
            Blob.Deallocate(ref config);

            if(_audioEmitters.ContainsKey(code)) {
                throw new Exception("An audioemitter with code: '" + code + "' has already been registered");
            }

            AudioEmitterEntry emitterEntry;
            emitterEntry.Code = code;
            emitterEntry.Emitter = emitter;
            emitterEntry.Buffer = buffer;
            emitterEntry.CutOffDistance = cutOffDistance;
            _audioEmitters.Add(code, emitterEntry);
        }

    }
}
