/*
 * Manages a browser surface showing overlay.html as a UI layer and relays calls and named
 * callbacks between game code and the page. Show loads the page once while inactive and Hide
 * disables it, each resetting the overlay controller. Update polls for page readiness, reapplies
 * the stored input-control flags to the new page and raises OnPageReady. Full input control
 * switches the surface's user input, while lite input control only records a flag.
 */
using System;
using Plukit.Base;
using Dornenor.Browser;
using Dornenor.Draw;

namespace Dornenor.Rendering {
    public sealed class WebOverlayRenderer : IDisposable {
        public event Action OnPageReady;

        private BrowserRenderSurface _surface;

        private bool _active;
        private bool _inputControl;
        private bool _liteInputControl;

        public WebOverlayRenderer() {
            _surface = new BrowserRenderSurface(true);
        }

        public void Show(DeviceContext context) {
            // Input is disabled on every Show, but _inputControl is left as it was, so the next
            // page-ready event reapplies the stored state.
            ClientContext.OverlayController.Reset();
            _surface.DisableUserInput();
            // While active, Show does not reload the page.
            if(!_active) {
                _surface.Init(context);
                _surface.Load("overlay.html");
                _surface.Enable();
                _active = true;
            }
        }

        public void UpdateWithNewLanguage() {
            _surface.SetActiveFont("");
            _surface.CallFunction("changeLanguage", "");
        }

        public void Hide() {
            if(_active) {
                ClientContext.OverlayController.Reset();
                _surface.Disable();
                _active = false;
            }
        }

        public void Update() {
            if(_active) {
                _surface.Update();
                if(_surface.PollPageBecameReady()) {
                    // A freshly loaded page has not had the stored input state applied, so it is
                    // applied here before listeners run.
                    if(_inputControl) AcquireInputControl(); else ReleaseInputControl();
                    if(_liteInputControl) AcquireLiteInputControl(); else ReleaseLiteInputControl();
                    OnPageReady();
                }
            }
        }

        public void UpdateTexture(DeviceContext graphics) {
            // UpdateTexture and Draw run whether or not the overlay is active.
            _surface.Init(graphics);

            _surface.UpdateTexture(graphics);
        }

        public void Draw(DeviceContext graphics) {
            _surface.Init(graphics);

            _surface.Draw(graphics);
        }

        public void Dispose() {
            // The surface is set to null so a second Dispose does nothing; other members still use
            // _surface afterwards.
            if(_surface != null) {
                _surface.Dispose();
                _surface = null;
            }
        }

        public bool HasInputControl() {
            return _inputControl;
        }

        public void AcquireInputControl() {
            _surface.EnableUserInput();

            _inputControl = true;
        }

        public void ReleaseInputControl()
        {
            _surface.DisableUserInput();

            _inputControl = false;
        }

        public bool HasLiteInputControl() {
            return _liteInputControl;
        }

        public void AcquireLiteInputControl() {
            // Only records the flag; callers read it through HasLiteInputControl and route input
            // to ProcessLiteInput themselves.
            _liteInputControl = true;
        }

        public void ReleaseLiteInputControl() {
            _liteInputControl = false;
        }

        public void Bind(string name, Action<string> func) {
            _surface.RegisterCallback(name, func);
        }

        public void Call(string function, string a = null, string b = null, string c = null, string d = null, string e = null, string f = null) {
            _surface.CallFunction(function, a, b, c, d, e, f);
        }

        public void Call(string function, params string[] arguments) {
            _surface.CallFunction(function, arguments);
        }

        public void ProcessInput(bool skipLetters) {
            _surface.ProcessInput(skipLetters);
        }

        public void ProcessLiteInput(bool skipLetters) {
            _surface.ProcessLiteInput(skipLetters);
        }

        public void TestAndUpdateUIScale() {
            _surface.TestAndUpdateUIScale();
        }

        public void CallPreparedFunction(string preparedCall) {
            _surface.CallPreparedFunction(preparedCall);
        }

        /// <summary>
        /// Builds the call text without running it, so CallPreparedFunction can run it later.
        /// </summary>
        public string PrepareCallFunction(string function, params string[] arguments) {
            return _surface.PrepareCallFunction(function, arguments);
        }

        internal bool TexturesNotBlank() {
            // An inactive overlay always reports blank, without asking the surface.
            if(!_active) {
                return false;
            }

            return _surface.TexturesNotBlank();
        }
    }
}
