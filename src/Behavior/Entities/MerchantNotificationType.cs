namespace Dornenor.Behavior.Entities {
	/// <summary>
	/// What a merchant's dock reports to it; each maps to a dialogue thread (see
	/// MerchantNotificationTypeHelper.GetThread).
	/// </summary>
	public enum MerchantNotificationType {
		Undock,
		Sell,
		Buy
	}
}
