/*
 * Runs an in-game particle editor that lives in a web overlay. The constructor binds overlay
 * callbacks so the page can push emitter settings, load and save named .particle files in the
 * local content directory, and toggle the preview or tile snapping. Show sends the page a JSON
 * list of every particle definition from the database and, on the first call, creates the preview
 * source and loads the example file. UpdateParticles copies edited values onto that source, and
 * Update renders it each frame while the preview is toggled on. The open and active flags decide
 * whether the editor captures input and pauses the game.
 */
using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using Plukit.Base;
using Dornenor.Core;
using Dornenor.Particles;
using Dornenor.Rendering;

namespace Dornenor.Client {
    public sealed class ParticleEditorController {
        /// <summary>
        /// Binding happens here, so ClientContext.WebOverlayRenderer must already exist when the
        /// controller is built.
        /// </summary>
        public ParticleEditorController() {
            Bind();
        }

        private const string ParticleExtension = ".particle";
        private const string ExampleFile = "Example.particle";
        private bool _open;
        private bool _bound;

        /// <summary>
        /// Created on the first Show and kept afterwards, including across Reset.
        /// </summary>
        private ParticleSource _particles;
        private bool _toggled;
        private bool _snapped;
        /// <summary>
        /// Set only by the page's onShow callback, so it can differ from _open while the overlay is
        /// appearing or closing.
        /// </summary>
        private bool _active;

        public bool IsOpen() {
            return _open;
        }

        public bool CaptureInput() {
            return _open || _active;
        }

        public bool PauseGame() {
            return _open || _active;
        }

        /// <summary>
        /// Reading the flag clears it, so a snap request is reported to one caller only.
        /// </summary>
        public bool IsSnappedToTile() {
            var snapped = _snapped;
            if (snapped){
                _snapped = false;
            }

            return snapped;
        }

        /// <summary>
        /// Matches a whole number after whitespace or a colon, with an optional sign, that is not
        /// followed by a dot or another digit. For example, in "scale": 2, the match is " 2", while
        /// the 2 in 2.5 is rejected by the lookahead.
        /// </summary>
        private static readonly Regex Conversion = new Regex("(\\s|\\:)(\\+|-?)\\d+(?!\\.|\\d)", RegexOptions.Compiled);

        private static string ConvertJsonIntToDec(string json){
            var matches = Conversion.Matches(json);
            // Inserting from the last match backwards shifts only text after the insertion point,
            // so the indices of earlier matches stay valid.
            for (var i = matches.Count - 1; i >= 0; i--){
                var match = matches[i];
                var index = match.Index + match.Length;
                json = json.Insert(index, ".0");
            }

            return json;
        }

        public void UpdateParticles(string arg) {
            arg = ConvertJsonIntToDec(arg);
            var blob = BlobAllocator.Blob(true);
            blob.ReadJson(arg);
            
            var color = blob.GetString("color");
            // The conversion can also hit numbers inside the colour string. For example, "255 128
            // 0" becomes "255 128.0 0.0", and this Replace restores it.
            color = color.Replace(".0", "");

            _particles.AngularVelocity = (float)blob.GetDouble("angularVelocity");
            _particles.LiveDuration = (float)blob.GetDouble("liveDuration");
            _particles.ParticlesPerSecond = (float)blob.GetDouble("particlesPerSecond");
            _particles.Scale = (float)blob.GetDouble("scale");
            _particles.ScaleSpread = (float)blob.GetDouble("scaleSpread");
            _particles.Color = ColorMath.ParseString(color);
            _particles.ColorSpread = blob.GetBlob("colorSpread").GetVector3F();
            _particles.EmitVelocity = blob.GetBlob("emitVelocity").GetVector3F();
            _particles.EmitVelocitySpread = blob.GetBlob("emitVelocitySpread").GetVector3F();
            _particles.GravityFactor = blob.GetBlob("gravityFactor").GetVector3F();
            _particles.Position = blob.GetBlob("position").GetVector3F();
            _particles.PositionSpread = blob.GetBlob("positionSpread").GetVector3F();
            // emitDuration is optional and falls back to 0 when absent.
            _particles.EmitDuration = (float)blob.GetDouble("emitDuration", 0.0f);

            // Applying settings always switches the preview on.
            _toggled = true;
            Blob.Deallocate(ref blob);
        }

        /// <summary>
        /// Resolves the name against the local content root, or the current directory when the root
        /// is empty. The path must start with that root plus a separator, compared
        /// case-insensitively, so "../x" or an absolute path outside the root fails.
        /// </summary>
        private static bool IsInsideLocalContent(string fileName){
            var directory = GameContext.ContentLoader.LocalContentDirectory;
            var root = System.IO.Path.GetFullPath(string.IsNullOrEmpty(directory) ? "." : directory);
            var full = System.IO.Path.GetFullPath(System.IO.Path.Combine(root, fileName));
            root = root.TrimEnd(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar) + System.IO.Path.DirectorySeparatorChar;
            return full.StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Always answers the page through loadSettings, with either the file text or "patherror"
        /// for a path outside the root or any read failure.
        /// </summary>
        private static void LoadSettings(string arg){
            var blob = BlobAllocator.Blob(true);
            blob.ReadJson(arg);
            try{
                var fileName = blob.GetString("name") + ParticleExtension;
                if (!IsInsideLocalContent(fileName)){
                    ClientContext.WebOverlayRenderer.Call("loadSettings", "patherror");
                }
                else{
                    var body = GameContext.ContentLoader.ReadLocalStream(fileName, true).ReadAllText();
                    ClientContext.WebOverlayRenderer.Call("loadSettings", body);
                }
            }
            catch (Exception){
                ClientContext.WebOverlayRenderer.Call("loadSettings", "patherror");
            }
            Blob.Deallocate(ref blob);
        }

        private static void SaveSettings(string arg){
            var requestBlob = BlobAllocator.Blob(true);
            requestBlob.ReadJson(arg);

            var settingsBlob = BlobAllocator.Blob(true);
            // The settings are re-serialised through the integer conversion, so whole numbers are
            // stored as decimals.
            settingsBlob.ReadJson(ConvertJsonIntToDec(requestBlob.GetBlob("settings").ToString()));

            var fileName = requestBlob.GetString("name") + ParticleExtension;
            // A name outside the content root is skipped without any reply to the page.
            if (IsInsideLocalContent(fileName)){
                using (var stream = new MemoryStream()){
                    settingsBlob.SaveJsonStream(stream);
                    // Rewinding is needed because SaveJsonStream leaves the position at the end of
                    // the written data.
                    stream.Seek(0, SeekOrigin.Begin);
                    GameContext.ContentLoader.WriteLocalStream(fileName, stream);
                }
            }

            Blob.Deallocate(ref requestBlob);
            Blob.Deallocate(ref settingsBlob);
        }

        private void ToggleParticles(string arg){
            _toggled = !_toggled;
        }

        private void SnapToTile(string arg){
            _snapped = !_snapped;
        }

        private void Bind() {
            var overlay = ClientContext.WebOverlayRenderer;

            overlay.Bind("onShow", OnShow);
            overlay.Bind("onHide", OnHide);
            overlay.Bind("updateParticles", UpdateParticles);
            overlay.Bind("load", LoadSettings);
            overlay.Bind("save", SaveSettings);
            overlay.Bind("toggle", ToggleParticles);
            overlay.Bind("snap", SnapToTile);
        }

        public void Show() {
            if (_open) {
                return;
            }
            
            // Other overlays are hidden before the editor opens.
            ClientContext.OverlayController.Hide(true);

            _open = true;

            var overlay = ClientContext.WebOverlayRenderer;

            // First-open setup runs once. If Example.particle exists, its text is pushed to the
            // page, or "patherror" is sent if reading fails.
            if (!_bound) {
                _bound = true;
                _particles = new ParticleSource(true) {
                    Matrix = Matrix4F.Identity
                };

                var path = PathFacade.Combine(GameContext.ContentLoader.LocalContentDirectory, ExampleFile);
                if (PathFacade.FileExists(path)) {
                    try {
                        var body = GameContext.ContentLoader.ReadLocalStream(ExampleFile, true).ReadAllText();
                        ClientContext.WebOverlayRenderer.Call("loadSettings", body);
                    } catch (Exception) {
                        ClientContext.WebOverlayRenderer.Call("loadSettings", "patherror");
                    }
                }
            }

            var particles = GameContext.ParticleDatabase.GetAllParticles().Values;

            var blob = new StringBuilder().Append("{\"particles\":[");
            foreach (var particle in particles) {
                var data = BlobAllocator.Blob(true);
                data.MergeFrom(particle.ParticleData, false);
                // Definitions without emitDuration get 0 so that the page sees the field on every
                // entry.
                if (!data.Contains("emitDuration")) {
                    data.SetDouble("emitDuration", 0.0);
                }
                // Each definition is embedded as a JSON string with only its double quotes
                // escaped, and the code is inserted unescaped.
                blob.Append("{\"code\":\"")
                    .Append(particle.Code)
                    .Append("\",\"definition\":\"")
                    .Append(data.ToString().Replace("\"", "\\\""))
                    .Append("\"},");
            }

            // The output ends with "}," here. Inserting before the last character gives "}]},",
            // and trimming one character leaves "}]}".
            blob.Insert(blob.Length - 1, "]}");

            --blob.Length;

            overlay.Call("showParticleEditor", blob.ToString());
        }

        private void OnShow(string arg) {
            _active = true;
        }

        /// <summary>
        /// Only _open is cleared here. _active stays set until the page reports onHide.
        /// </summary>
        public void Hide() {
            if (!_open) {
                return;
            }

            _open = false;

            var overlay = ClientContext.WebOverlayRenderer;
            overlay.Call("hideParticleEditor");
        }

        public void OnHide(string arg) {
            // A hide notice is ignored unless the page has first reported onShow.
            if (!_active) {
                return;
            }
            _open = false;
            _active = false;
        }

        public void Update(Vector3D newPosition, Timestep step) {
            if (!_toggled) {
                return;
            }

            // The offset follows the supplied position on every frame before rendering.
            _particles.Offset = newPosition;
            _particles.Render(step, RenderMode.Normal);
        }

        /// <summary>
        /// Clears the flags without closing the overlay. _bound and the preview source survive, so
        /// a later Show skips first-open setup.
        /// </summary>
        public void Reset() {
            _open = false;
            _active = false;
            _toggled = false;

            _snapped = false;
        }

        public void Refresh() {
            var open = _open;
            // Reset clears _open, so Show does not return early and resends the particle list.
            Reset();

            if (open) {
                Show();
            }
        }
    }
}
