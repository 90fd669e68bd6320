/*
 * Steps the client through the end of loading once per frame. Nothing happens until authentication
 * and bundle loading are reported, and for season loads until season loading has started. It then
 * runs three phases in order. First comes the character creator check once an avatar exists. Next
 * the loading screen shows progress from the chunk renderer until the screen is gone. Last comes a
 * one-time controller hint for new avatars. Start resets part of the phase state and opens the
 * loading screen.
 */
using Microsoft.Xna.Framework;
using Plukit.Base;

namespace Dornenor.Client {
    internal class LoadingScreenLogic {
        private readonly ClientMainLoop _parent;
        private bool _showCharacterCreator;
        private bool _hasShownCharacterCreator;
        private bool _authenticated;
        private bool _bundlesDone;
        private bool _controlHintsShown;
        private bool _loadingScreenHidden;
        private int _maxShowPercentage;
        private bool _seasonLoadingStarted;

        public LoadingScreenLogic(ClientMainLoop parent) {
            _parent = parent;
        }

        public void Start(bool seasonLoading) {
            _loadingScreenHidden = false;
            // A non-season load counts as started at once; a season load waits for
            // SeasonLoadingStarted and shows 0% meanwhile.
            _seasonLoadingStarted = !seasonLoading;
            _maxShowPercentage = 0;
            _parent.InitializeSound();
            _hasShownCharacterCreator = false;
            ClientContext.OverlayController.LoadingScreen.Show(seasonLoading);
        }

        public void Update(GameTime gameTime) {
            if (!_authenticated) return;
            if (!_bundlesDone) return;
            if (!_seasonLoadingStarted) {
                ClientContext.OverlayController.LoadingScreen.SetPercentage(0);
                return;
            }
            var estimateChunkRendererIsCorrect = false;
            if (!_hasShownCharacterCreator) {
                if (_parent.AvatarAvailable()) {
                    if (System.Diagnostics.Debugger.IsAttached) ClientContext.OverlayController.LoadingScreen.ShowSkipButton();
                    ClientContext.OverlayController.SetAndSendPausePacket();
                    // The creator is considered only for an avatar new to the world that has not
                    // seen character generation, and only while the creator is not capturing
                    // input. In that case the last played design is applied, and the creator is
                    // shown only if configured.
                    if (_parent.AvatarIsNewToWorld() && !_parent.AvatarHasSeenCharGen() && !ClientContext.OverlayController.CharacterCreator.CaptureInput()) {
                        ClientContext.OverlayController.CharacterCreator.ApplyLastPlayedCharacterDesign();
                        if (_showCharacterCreator) {
                            ClientContext.OverlayController.CharacterCreator.Show(_parent.AvatarIsNewToWorld());
                        }
                    }
                    // Set as soon as an avatar is available, whether or not the creator was shown,
                    // so this phase runs once per Start.
                    _hasShownCharacterCreator = true;
                }
            } else if (!_loadingScreenHidden) {
                if (ClientContext.OverlayController.LoadingScreen.IsVisible()) {
                    estimateChunkRendererIsCorrect = true;
                    var nextPercentage = (int)(100 * ClientContext.ChunkRenderer.ReadyPercentage());
                    // Rises jump straight to the new value, but drops decay about 1% per frame.
                    // For example, a shown value of 80 with readiness 50 gives (7920 + 50) / 100 =
                    // 79.
                    if (_maxShowPercentage > nextPercentage) _maxShowPercentage = (_maxShowPercentage * 99 + nextPercentage) / 100; else _maxShowPercentage = nextPercentage;
                    // At full readiness 99 is shown and the screen closes; pressing skip also
                    // closes it.
                    if (_maxShowPercentage >= 100) {
                        ClientContext.OverlayController.LoadingScreen.SetPercentage(99);
                        ClientContext.OverlayController.LoadingScreen.Hide();
                    } else if (ClientContext.OverlayController.LoadingScreen.SkipPressed) {
                        ClientContext.OverlayController.LoadingScreen.Hide();
                    } else ClientContext.OverlayController.LoadingScreen.SetPercentage(_maxShowPercentage);
                }
                // The phase ends only when both screen flags are cleared, that is, after the
                // overlay confirms the hide.
                if (!ClientContext.OverlayController.LoadingScreen.IsActive()) {
                    _loadingScreenHidden = true;
                }
            } else if (!_controlHintsShown) {
                if (!ClientContext.OverlayController.CharacterCreator.IsOpen() && !ClientContext.OverlayController.LoadingScreen.IsOpen()) {
                    _controlHintsShown = true;
                    if (_parent.AvatarIsNewToWorld()) ClientContext.OverlayController.EscapeMenu.ShowControllerHint(true);
                }
            }
            
            // Chunk readiness is measured only in frames where the loading screen is visible
            // during the progress phase.
            ClientContext.ChunkRenderer.SetMeasureReadyPercentage(estimateChunkRendererIsCorrect);
        }

        public void Configure(Blob config) {
            _showCharacterCreator = config.GetBool("showCharacterCreator");
        }

        public void Authenticated() {
            _authenticated = true;
        }

        public void BundlesDone() {
            _bundlesDone = true;
        }
        
        public void SeasonLoadingStarted() {
            _seasonLoadingStarted = true;
        }
    }
}
