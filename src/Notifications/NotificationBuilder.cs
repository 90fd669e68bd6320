/*
 * Builds plain Notification objects for the general kind. A matching spare is reused by restoring
 * it; otherwise a new one cleans up DisplayTime times 1000 after the given step, so a DisplayTime
 * of 5 adds 5000.
 */
using Plukit.Base;

namespace Dornenor.Notifications {
	public sealed class NotificationBuilder : INotificationBuilder {
		public void Load() {
		}

		public Notification Build(Blob blob, NotificationConfiguration configuration, Notification spare, Timestep step) {
			if (spare != null && spare.Kind().Equals(Kind())) {
				spare.Restore(configuration, blob);
				return spare;
			}

			var cleanupStep = step + configuration.DisplayTime * 1000L;
			var notification = new Notification(cleanupStep);
			notification.Restore(configuration, blob);
			return notification;
		}

		public string Kind() {
			return "dornenor.notifications.general";
		}

		public void Dispose() {
		}
	}
}
