/*
 * Builds item-received notifications. A spare of the same kind is reused by restoring it from the
 * blob; otherwise a new one is created whose cleanup step is the given step plus DisplayTime times
 * 1000.
 */
using Plukit.Base;

namespace Dornenor.Notifications {
	public sealed class ItemReceivedNotificationBuilder : INotificationBuilder {
		public void Load() {
		}

		public Notification Build(Blob blob, NotificationConfiguration configuration, Notification spare, Timestep step) {
			if (spare != null && spare.Kind().Equals(Kind())) {
				spare.Restore(configuration, blob);
				return spare;
			}

			var cleanupStep = step + configuration.DisplayTime * 1000L;
			var notification = new ItemReceivedNotification(cleanupStep);
			notification.Restore(configuration, blob);
			return notification;
		}

		public string Kind() {
			return "dornenor.notifications.itemReceived";
		}

		public void Dispose() {
		}
	}
}
