/*
 * Notifies the player that an item was unlocked. It holds one Item with no count, so combining
 * only extends the cleanup step, and two unlocks of the same item in one display revision are
 * equal and replace each other. Its text is the configured translation string with the item's
 * translated name filled into the first format slot.
 */
using Plukit.Base;
using Dornenor.Items;

namespace Dornenor.Notifications {
	public class ItemUnlockedNotification : Notification {
		public Item Item { get; private set; }

		private long _displayRevision;

		internal ItemUnlockedNotification(Timestep step)
			: base(step) {
		}

		/// <summary>
		/// Unlike the base, CombinedCount is not increased; only the other's cleanup step is taken.
		/// </summary>
		public override void CombineFrom(Notification other) {
			var cast = other as ItemUnlockedNotification;
			CleanupStep = cast.CleanupStep;
		}

		public override bool ShouldReplaceWith(Notification other) {
			var cast = other as ItemUnlockedNotification;
			if (cast == null)
				return false;

			// No later cleanup step is needed here: the same item and the same revision are
			// enough.
			return Item.Same(cast.Item) && _displayRevision == cast._displayRevision;
		}

		public override void AssignFrom(Notification other) {
			base.AssignFrom(other);
			var cast = other as ItemUnlockedNotification;
			Item = cast.Item;
			Displayed = false;
		}

		public override void Store(Blob blob) {
			base.Store(blob);
			Item.Store(blob.FetchBlob("item"));
			blob.SetLong("displayRevision", _displayRevision);
		}

		public override void Restore(NotificationConfiguration config, Blob blob) {
			base.Restore(config, blob);
			var itemBlob = blob.FetchBlob("item");
			// The revision defaults to 0 when the blob lacks it.
			Item = GameContext.ItemDatabase.SpawnItem(itemBlob, Item);
			_displayRevision = blob.GetLong("displayRevision", 0);
		}

		public override string GetTranslatedText() {
			return string.Format(ClientContext.LanguageDatabase.GetTranslationString(Info.LangCode), Item.GetItemTranslation(ClientContext.LanguageDatabase));
		}

		public override bool Equals(object other) {
			var cast = other as ItemUnlockedNotification;
			if (cast == null)
				return false;

			return Item.Same(cast.Item) && _displayRevision == cast._displayRevision;
		}

		public override int GetHashCode() {
			unchecked { return base.GetHashCode() ^ Item.GetHashCode() ^ (int) _displayRevision; }
		}
	}
}
