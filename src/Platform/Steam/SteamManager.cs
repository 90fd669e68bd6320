/*
 * Steam's implementation of the platform manager, wrapping `SteamApp` in the same way the Galaxy
 * manager wraps its app. The constructor either stays disabled or tries to initialise Steam. On
 * success it creates the achievement helper and subscribes to overlay activation so
 * `OverlayActive` follows the Steam overlay. `TranslateError` turns Steam result codes into
 * user-facing text.
 */
using System;
using System.Collections.Generic;
using Plukit.Base;
using Dornenor.Achievements;
using Dornenor.Auth;
using Steamworks;

namespace Dornenor.Platform.Steam {
	public sealed class SteamManager : IPlatformManager {
		private readonly SteamApp _steamApp;
		private readonly SteamAchievements _steamAchievements;
		/// <summary>
		/// Kept in a field so the callback object stays referenced for the manager's lifetime.
		/// </summary>
		private Callback<GameOverlayActivated_t> _cbGameOverlayActivated;

		public bool Available { get; private set; }
		public AppId_t AppId { get { return SteamApp.AppId; } }

		internal CSteamID SteamUserId { get { return _steamApp.SteamUserId; } }

		public bool OverlayActive { get; private set; }

		internal SteamManager(SteamApp app, bool disabled) {
			_steamApp = app;

			if (disabled) {
				Logger.WriteLine("Steam client not enabled.");
				Available = false;
				return;
			}

			Available = _steamApp.TryInitialise();

			if (Available) {
				_steamAchievements = new SteamAchievements(this);

				_cbGameOverlayActivated = Callback<GameOverlayActivated_t>.Create(GameOverlayActivated);
			} else {
				Logger.WriteLine("Steam client not present, disabling Steam functionality.");
}
		}

		private void GameOverlayActivated(GameOverlayActivated_t param) {
			// Steam reports the overlay state as a numeric flag; any non-zero value means active.
			OverlayActive = param.m_bActive != 0;
		}

		public void PumpEvents() {
			if (Available) {
				_steamApp.PumpEvents();
			}
		}

		public void Dispose() {
		}

		internal static string TranslateError(EResult result) {
			switch (result) {
				case EResult.k_EResultOK:
					return "Steam reported OK";
				case EResult.k_EResultFail:
					return "Steam reported a general failure";
				case EResult.k_EResultNoConnection:
					return "Failed to connect to Steam. Dornenor needs to be online for the first launch. Double check your connection and then retry.";
				case EResult.k_EResultLimitExceeded:
					return "Steam reports 'limit exceeded'.";
				case EResult.k_EResultDuplicateRequest:
					return "Steam reports a duplicate request is pending.";
				case EResult.k_EResultServiceReadOnly:
					return "Steam service is not accepting this change. It is in read-only mode.";
				default:
					// Codes without a custom message fall back to the enum member's name, or null
					// for a value outside the enum.
					return Enum.GetName(typeof(EResult), result);
			}
		}

		public void UpdateAchievements(List<Achievement> achievements, bool creative) {
			if (!Available) {
				return;
			}

			// `_steamAchievements` is only created when `Available` is true, so this cannot happen
			// after the check above.
			if (_steamAchievements == null) throw new NullReferenceException("_steamAchievements");
			_steamAchievements.UpdateAchievements(achievements, creative);
		}
	}
}
