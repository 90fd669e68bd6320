using System;
using Microsoft.Xna.Framework;
using Plukit.Base;
using Dornenor.Browser;
using Dornenor.Draw;
using Dornenor.Translation;

namespace Dornenor.Modes {
	/// <summary>
	/// Shows why a game could not start or ended (error.html), then goes back to the start menu
	/// when the player presses "back", or quits on "exit". A TranslateException carries a
	/// translation key and is shown translated; any other error shows its message.
	/// </summary>
	public sealed class ErrorScreen : IGameMode {
		private readonly string _message;
		private readonly bool _showDiscord;
		private BrowserRenderSurface _surface;
		private IGameMode _newMode;
		private bool _exit;

		public ErrorScreen(Exception error, bool showDiscord = false) {
			_message = Describe(error);
			_showDiscord = showDiscord;
		}

		public ErrorScreen(string message) {
			_message = message ?? "";
		}

		private static string Describe(Exception error) {
			if (error == null) return "";
			if (error is TranslateException && ClientContext.LanguageDatabase != null && ClientContext.LanguageDatabase.ContainsTranslationKey(error.Message)) {
				return ClientContext.LanguageDatabase.GetTranslationString(error.Message);
			}
			return error.Message;
		}

		public void Initialize() {
			Logger.WriteLine("Error screen: " + _message);
		}

		public void LoadContent(DeviceContext context) {
			_surface = new BrowserRenderSurface(true);
			_surface.RegisterCallback("back", args => _newMode = new StartMenu(false));
			_surface.RegisterCallback("exit", args => _exit = true);
			_surface.Init(context);
			_surface.Load("error.html");
			_surface.CallFunction("showError", _message, _showDiscord.ToString());
			_surface.Enable();
		}

		public void Update(GameTime gameTime) {
			if (_surface == null) return;
			_surface.Update();
			_surface.ProcessInput(false);
		}

		public void Draw(ref Matrix4F matrix, DeviceContext context) {
			context.ReleaseMouse();
			context.ClearScreen(Color.DarkSlateGray);
			if (_surface == null) return;
			_surface.UpdateTexture(context);
			_surface.Draw(context);
		}

		public IGameMode PollMode(DeviceContext context) {
			return _newMode;
		}

		public bool ExitRequested() {
			return _exit;
		}

		public bool ReadyToChangeMode(DeviceContext context) {
			return true;
		}

		public void Dispose() {
			if (_surface != null) {
				_surface.Dispose();
				_surface = null;
			}
		}
	}
}
