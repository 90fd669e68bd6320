/*
 * Galaxy's implementation of the platform manager. It wires `GalaxyApp` initialisation, overlay
 * visibility tracking and achievement syncing together. The constructor either stays disabled or
 * tries to initialise the app. Only on success does it register the overlay listener and create
 * `GalaxyAchievements`, which then requests the user's stats. Every public operation is a no-op
 * while `Available` is false. Listener registration goes through the static helpers here, which
 * require an initialised Galaxy instance.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Plukit.Base;
using Dornenor.Achievements;
using Galaxy.Api;

namespace Dornenor.Platform.Galaxy {
	internal class GalaxyManager : IPlatformManager {
		private readonly GalaxyApp _galaxyApp;
		private readonly GalaxyAchievements _galaxyAchievements;
		private readonly OverlayVisibilityChangeListener _overlayVisibilityChangeListener;

		public bool Available { get; private set; }
		internal GalaxyID UserId { get { return _galaxyApp.UserId; } }

		public bool OverlayActive { get; private set; }

		internal GalaxyManager(GalaxyApp app, bool disabled) {
			_galaxyApp = app;

			// When disabled, Galaxy is never initialised and both listener fields stay null, which
			// `Dispose` tolerates.
			if (disabled) {
				Logger.WriteLine("Galaxy client not enabled.");
				Available = false;
				return;
			}

			Available = _galaxyApp.TryInitialise();

			if (Available) {
				_overlayVisibilityChangeListener = new OverlayVisibilityChangeListener(this);
				RegisterListener(OverlayVisibilityChangeListener.ListenerType, _overlayVisibilityChangeListener);
				_galaxyAchievements = new GalaxyAchievements(this);
			} else {
				Logger.WriteLine("Galaxy client not present, disabling Galaxy functionality.");
			}
		}

		internal static string GetErrorString(IError error) {
			// Produces text of the form "type - name message".
			StringBuilder message = new StringBuilder(128);
			return message.Append(error.GetErrorType()).Append(" - ").Append(error.GetName()).Append(' ').Append(error.GetMsg()).ToString();
		}

		public void Dispose() {
			// Safe in the disabled or unavailable case, because a null listener is skipped.
			UnregisterListener(OverlayVisibilityChangeListener.ListenerType, _overlayVisibilityChangeListener);

			if (_galaxyAchievements != null) _galaxyAchievements.Dispose();
		}

		public void PumpEvents() {
			if (!Available) return;

			_galaxyApp.PumpEvents();
		}

		public void UpdateAchievements(List<Achievement> achievements, bool creative) {
			if (!Available) {
				return;
			}

			// `_galaxyAchievements` is only null when unavailable, which the check above already
			// excludes.
			if (_galaxyAchievements == null) throw new NullReferenceException("_galaxyAchievements");
			_galaxyAchievements.UpdateAchievements(achievements, creative);
		}

		/// <summary>
		/// Throws when Galaxy has not been initialised, unlike `UnregisterListener`, which silently
		/// does nothing in that case.
		/// </summary>
		internal static void RegisterListener(ListenerType type, IGalaxyListener listener) {
			if (GalaxyInstance.ListenerRegistrar() == null) throw new Exception("GalaxyInstance uninitalised. GOG Galaxy might not be available.");
			GalaxyInstance.ListenerRegistrar().Register(type, listener);
		}

		internal static void UnregisterListener(ListenerType type, IGalaxyListener listener) {
			if ((listener != null) && (GalaxyInstance.ListenerRegistrar() != null)) {
				GalaxyInstance.ListenerRegistrar().Unregister(type, listener);
			}
		}

		private class OverlayVisibilityChangeListener : IOverlayVisibilityChangeListener {
			public static readonly ListenerType ListenerType = GalaxyTypeAwareListenerOverlayVisibilityChange.GetListenerType();
			private readonly GalaxyManager _manager;

			public OverlayVisibilityChangeListener(GalaxyManager manager) {
				_manager = manager;
			}

			/// <summary>
			/// Runs from inside `ProcessData`, so `OverlayActive` only changes while events are
			/// being pumped.
			/// </summary>
			public override void OnOverlayVisibilityChanged(bool overlayVisible) {
				_manager.OverlayActive = overlayVisible;
			}
		}
	}
}
