/*
 * Connects to the Galaxy client and signs in. `TryInitialise` initialises the Galaxy API and
 * registers an auth listener. It then calls `SignIn` and spins on `ProcessData` until the listener
 * reports a response or the connection timeout passes. Success records the user's Galaxy id. Any
 * failure, timeout or exception shuts Galaxy down again, so a later call can retry from scratch.
 * Once initialised, `PumpEvents` drives Galaxy callbacks.
 */
using System;
using Plukit.Base;
using Dornenor.Auth;
using Dornenor.Platform.Galaxy;
using Galaxy.Api;

namespace Dornenor.Platform.Galaxy {
	internal class GalaxyApp : IPlatformApp {
		public static readonly string AppId = AuthPublicConstants.GalaxyAppId;
		private AuthListener _authListener;
		private bool _initialised;
		internal GalaxyID UserId { get; private set; }

		public bool TryInitialise() {
			// Repeat calls after a success return immediately, without signing in again.
			if (_initialised) {
				return true;
			}

			Logger.WriteLine("Attempting to communicate with Galaxy Client...");
			try {
				InitParams initParams = new InitParams(AuthPublicConstants.GalaxyAppId, "<galaxy-client-secret>");
				GalaxyInstance.Init(initParams);

				var error = GalaxyInstance.GetError();
				if (error != null) {
					_initialised = false;
					Logger.WriteLine("Galaxy connection failed due to: " + GalaxyManager.GetErrorString(error));
				} else {
					// Created once and reused across retries while still registered. `ShutDown`
					// clears it, so a retry after a failure gets a fresh listener.
					if (_authListener == null) {
						_authListener = new AuthListener();
						GalaxyManager.RegisterListener(AuthListener.ListenerType, _authListener);
					}

					var period = TimeSpan.FromSeconds(AuthPublicConstants.AppConnectionTimeout);
					var start = DateTime.UtcNow;
					GalaxyInstance.User().SignIn();

					// The auth callbacks are only delivered from inside `ProcessData`, so this
					// loop pumps it until a response arrives or `AppConnectionTimeout` seconds
					// have passed.
					while (!_authListener.ResponseReceived && DateTime.UtcNow - start <= period) {
						GalaxyInstance.ProcessData();
					}

					if (!_authListener.ResponseReceived) {
						_initialised = false;
						Logger.WriteLine("Galaxy connection timed out.");
					} else {
						_initialised = _authListener.Success;
						if (_initialised) {
							UserId = GalaxyInstance.User().GetGalaxyID();
							Logger.WriteLine("Succeeded in reaching Galaxy Client.");
							// Signed in but not logged on to the backend still counts as
							// initialised; it is only logged.
							if (!GalaxyInstance.User().IsLoggedOn()) {
								Logger.WriteLine("Not logged in to Galaxy Client backend. Some features may not be available.");
							}
						}
					}
				}
			} catch (Exception e) {
				_initialised = false;
				Logger.WriteLine("Galaxy connection failed due to: " + e);
			}

			// Also runs when `Init` itself failed. `UnregisterListener` skips a null listener or a
			// missing registrar.
			if (!_initialised) ShutDown();

			return _initialised;
		}

		public void PumpEvents() {
			if (!_initialised) return;

			GalaxyInstance.ProcessData();
		}

		private void ShutDown() {
			GalaxyManager.UnregisterListener(AuthListener.ListenerType, _authListener);
			_authListener = null;

			GalaxyInstance.Shutdown(false);
		}

		public void Dispose() {
			ShutDown();
		}

		private class AuthListener : IAuthListener {
			public static readonly ListenerType ListenerType = GalaxyTypeAwareListenerAuth.GetListenerType();
			public bool ResponseReceived { get; private set; }
			public bool Success { get; private set; }

			/// <summary>
			/// `Success` is set before `ResponseReceived`, so the wait loop never sees a response
			/// without its result.
			/// </summary>
			public override void OnAuthSuccess() {
				Success = true;
				ResponseReceived = true;
				Logger.WriteLine("Succeeded in signing in to the Galaxy client.");
			}

			/// <summary>
			/// `Success` stays false, so `TryInitialise` treats this as not initialised.
			/// </summary>
			public override void OnAuthFailure(IAuthListener.FailureReason failureReason) {
				ResponseReceived = true;
				Logger.WriteLine("Failed to sign in to the Galaxy client: " + failureReason);
			}

			/// <summary>
			/// Only logged; the `_initialised` flag is left unchanged.
			/// </summary>
			public override void OnAuthLost() {
				Logger.WriteLine("Lost connection to the Galaxy client.");
			}
		}
	}
}
