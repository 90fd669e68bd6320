using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Plukit.Base;

namespace Dornenor.Sound {
    /// <summary>
    /// Tracks the registered ambience packs, the packs now playing and the looping background
    /// ambience played through the jukebox.
    /// </summary>
    public sealed class AmbienceManager : IDisposable {
        //map of ambience packs, dictionary of <string, AmbienceDefinition>
        private readonly Dictionary<string, AmbienceDefinition> _allPacks = new Dictionary<string, AmbienceDefinition>();

        //list of the current non-weather packs playing, players think of this as "biomes"
        private readonly List<AmbienceDefinition> _currentPacks = new List<AmbienceDefinition>();

        //background ambience
        private SoundDefinition _currentAmbience;

        //sound loader and player
        private AmbiencePlayer _player = new AmbiencePlayer();

        public void Dispose() {
            _allPacks.Clear();
            _currentPacks.Clear();
            _player.Dispose();
            _player = null;
        }

        ///sets the current background ambience sound, will replace the currently playing background ambience env
        public void SetBackgroundAmbience(string code) {
            // Stops the old background ambience first, so a null or empty code just silences it.
            // _currentAmbience is not cleared in that case.
            if(_currentAmbience != null) {
                ClientContext.SoundManager.JukeboxController.Stop(SoundEmitterVolumeGroup.Ambience);
            }

            if(string.IsNullOrEmpty(code)) {
                return;
            }

            // When the code has several definitions, a random one is chosen.
            _currentAmbience = GameContext.SoundDatabase.GetSoundDefinition(code);
            PlayAmbience(_currentAmbience);
        }

        private static void PlayAmbience(SoundDefinition s) {
            ClientContext.SoundManager.JukeboxController.Start(SoundEmitterVolumeGroup.Ambience, s, true);
        }

        /// needs to be called ONCE per ambience sound set
        public void AddAmbience(string soundCode, AmbienceDefinition pack) {
            // Registering a code twice is ignored, so tracks are not added to the pack a second
            // time.
            if(_allPacks.ContainsKey(soundCode)) {
                return;
            }

            _allPacks.Add(soundCode, pack);
            var sounds = GameContext.SoundDatabase.GetList(soundCode);

            foreach(var sound in sounds) {
                pack.RegisterAmbienceTrack(sound);
            }

            SetPausedState(false);
        }

        ///adds the pack registered with AddAmbience under the given code to the playlist
        public AmbienceDefinition AddAmbienceToPlaylist(string whichCode) {
            AmbienceDefinition pack;

            if(!_allPacks.TryGetValue(whichCode, out pack)) {
                throw new Exception(
                    "No ambience pack for this ambience type, call addAmbiencePack first to difine a list of sounds for the pack");
            }

            // Nothing stops duplicates, so adding the same pack twice makes it update twice per
            // frame and play twice as often.
            _currentPacks.Add(pack);
            return pack;
        }

        public void RemoveAmbienceFromPlaylist(string code) {
            // Throws KeyNotFoundException for an unregistered code. List.Remove takes out only one
            // copy of the pack.
            _currentPacks.Remove(_allPacks[code]);
        }

        public void RemoveAllAmbienceFromPlaylist() {
            if(_currentAmbience != null)
                ClientContext.SoundManager.JukeboxController.Stop(SoundEmitterVolumeGroup.Ambience);

            _currentAmbience = null;
            _currentPacks.Clear();
            SetPausedState(false);
        }

        /// <summary>
        /// Looks only at the pack playlist, not at the background ambience.
        /// </summary>
        public bool HasAmbiencePlaying() {
            return _currentPacks.Count > 0;
        }

        public void Update(GameTime time) {
            _player.Update(time, _currentPacks);
        }

        public void SetPausedState(bool isGamePaused) {
            _player.SetPausedState(isGamePaused);
        }

    }
}
