/*
 * Maps each merchant notification to the dialogue thread it starts: Undock to "Start", and Sell
 * and Buy to their own names. Any other value throws.
 */
using System;

namespace Dornenor.Behavior.Entities {
	public static class MerchantNotificationTypeHelper {
		public static string GetThread(this MerchantNotificationType notificaton) {
			switch(notificaton) {
				case MerchantNotificationType.Undock:
					return "Start";
				case MerchantNotificationType.Sell:
					return "Sell";
				case MerchantNotificationType.Buy:
					return "Buy";
				default:
					throw new Exception();
			}
		}
	}
}
