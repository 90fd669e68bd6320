/*
 * Builds item-unlocked notifications. A spare of the same kind is reused by restoring it;
 * otherwise a new one is made that cleans up DisplayTime times 1000 after the given step.
 */
using Plukit.Base;

namespace Dornenor.Notifications {
	public sealed class ItemUnlockedNotificationBuilder : INotificationBuilder {
		public void Load() {
		}

		public Notification Build(Blob blob, NotificationConfiguration configuration, Notification spare, Timestep step) {
			if (spare != null && spare.Kind().Equals(Kind())) {
				spare.Restore(configuration, blob);
				return spare;
			}

			var cleanupStep = step + configuration.DisplayTime * 1000L;
			var notification = new ItemUnlockedNotification(cleanupStep);
			notification.Restore(configuration, blob);
			return notification;
		}

		public string Kind() {
			return "dornenor.notifications.itemUnlocked";
		}

		public void Dispose() {
		}
	}
}
