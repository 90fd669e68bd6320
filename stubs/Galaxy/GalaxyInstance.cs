// Stand-in for the GOG Galaxy SDK's GalaxyInstance (Galaxy.Api namespace): the SDK entry point
// that starts and stops Galaxy, pumps its events and hands out the user, stats, matchmaking,
// networking and listener-registrar interfaces. No GOG Galaxy client runs beside this build:
// Init fails and leaves its error for GetError, the listener registrar stays null, and every
// other call fails the same way (no user signs in, no stat or achievement is read or written, no
// lobby or packet exists). Listeners never fire.
using System;

namespace Galaxy.Api {
	public static class GalaxyInstance {
		internal const string NotRunningMessage = "No GOG Galaxy client is running.";

		// Errors are per thread, as in the SDK: GetError reports the last call made on the
		// calling thread.
		[ThreadStatic]
		private static IError _lastError;

		private static readonly IUser _user = new IUser();
		private static readonly IStats _stats = new IStats();
		private static readonly IMatchmaking _matchmaking = new IMatchmaking();
		private static readonly INetworking _networking = new INetworking();

		/// <summary>
		/// Tries to reach the Galaxy client. None runs, so this always fails; the failure is
		/// left for GetError and the SDK stays uninitialised.
		/// </summary>
		public static void Init(InitParams initParams) {
			if (initParams == null) {
				SetError(IError.Type.INVALID_ARGUMENT, "InvalidArgumentError", "Init needs InitParams.");
				return;
			}
			SetError(IError.Type.INVALID_STATE, "InvalidStateError", NotRunningMessage);
		}

		/// <summary>
		/// The error of the last call on this thread, or null when it succeeded.
		/// </summary>
		public static IError GetError() {
			return _lastError;
		}

		/// <summary>
		/// Null while the SDK is not initialised, which here is always.
		/// </summary>
		public static IListenerRegistrar ListenerRegistrar() {
			return null;
		}

		/// <summary>
		/// Delivers pending events to listeners. Nothing is running, so there are none.
		/// </summary>
		public static void ProcessData() {
			SetNotRunning();
		}

		/// <summary>
		/// Stops the SDK. It never started, so this succeeds with nothing to do.
		/// </summary>
		public static void Shutdown(bool unloadModule) {
			_lastError = null;
		}

		public static IUser User() {
			return _user;
		}

		public static IStats Stats() {
			return _stats;
		}

		public static IMatchmaking Matchmaking() {
			return _matchmaking;
		}

		public static INetworking Networking() {
			return _networking;
		}

		internal static void SetNotRunning() {
			SetError(IError.Type.INVALID_STATE, "InvalidStateError", NotRunningMessage);
		}

		private static void SetError(IError.Type type, string name, string msg) {
			_lastError = new GalaxyError(type, name, msg);
		}
	}
}
