/*
 * Describes one playable sound variant: its file, the code it is looked up by, volume and pitch
 * settings, shared components, and the 3D emitter with its cut-off distance. All values are set
 * once in the constructor, which derives asset names from the file type and clamps the volume and
 * pitch figures.
 */
using Microsoft.Xna.Framework.Audio;
using Plukit.Base;
using Dornenor.Core;

namespace Dornenor.Sound {
    public sealed class SoundDefinition {
        public string Filename {
            get;
            private set;
        }

        public string FilenameWave {
            get;
            private set;
        }

        public string ResourceWaveCompressed {
            get;
            private set;
        }

        public string FilenameOgg {
            get;
            private set;
        }

        public string Code {
            get;
            private set;
        }

        public float Volume {
            get;
            private set;
        }

        public Vector2F RandomVolume {
            get;
            private set;
        }

        public Vector2F RandomPitch {
            get;
            private set;
        }

        public Components Components {
            get;
            private set;
        }

        public AudioEmitter Emitter {
            get;
            private set;
        }

        public double EmitterCutOffDistance {
            get;
            private set;
        }

        public bool IsErrorSound {
            get;
            private set;
        }

        public SoundFileType SoundFileType {
            get;
            private set;
        }
        
        public double PauseTime {
            get;
            private set;
        }

        public SoundDefinition(string filename, string code, float volume, Vector2F randomVolume, Vector2F randomPitch,
            Components playlistComponents, AudioEmitter emitter, double emitterCutOffDistance,
            bool isError, SoundFileType soundFileType, double pauseTime) {

            Filename = filename;

            // Only the names for the given type are set, and the other file-name properties stay
            // null. Wave also gets the compressed .csr resource name beside the plain one.
            if (soundFileType == SoundFileType.Wave) {
                FilenameWave = filename + Constants.SoundExtension;
                ResourceWaveCompressed = FilenameWave + ".csr";
            }
            
            if (soundFileType == SoundFileType.Ogg)
                FilenameOgg = filename + Constants.MusicExtension;

            SoundFileType = soundFileType;
            Code = code;
            Volume = volume.Clamp(0.0f, 1.0f);
            // Clamping can collapse a range to (0,0); for example, randomVolume (-0.5,-0.2)
            // becomes (0,0). SoundEmitter then treats it as no range and uses the fixed Volume,
            // which ParseSounds leaves at 0 whenever randomVolume is given.
            RandomVolume = new Vector2F(randomVolume.X.Clamp(0.0f, 1.0f), randomVolume.Y.Clamp(0.0f, 1.0f));
            RandomPitch = new Vector2F(randomPitch.X.Clamp(-1.0f, 1.0f), randomPitch.Y.Clamp(-1.0f, 1.0f));
            Components = playlistComponents;
            Emitter = emitter;
            EmitterCutOffDistance = emitterCutOffDistance;
            IsErrorSound = isError;
            PauseTime = pauseTime;
        }

        /// <summary>
        /// Empty, yet SoundDatabase.Clear still calls it for each variant.
        /// </summary>
        public void Dispose() {
        }
    }
}
