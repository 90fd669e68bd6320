namespace Dornenor.Behavior.Unlocks
{
    /// <summary>
    /// Whether a new shipping unlock notifies players: never, only once shipping is unlocked in
    /// the village, or always.
    /// </summary>
    public enum ShippingUnlockNotificationShow
    {
        DontShow,
        Show,
        Always
    }
}
