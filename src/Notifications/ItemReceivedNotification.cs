/*
 * Notifies the player that an item stack was received. Repeated pickups of the same item in one
 * display revision merge by adding their counts. The revision is read from the "displayRevision"
 * key that the database writes, so forcing a new display yields a notification that neither equals
 * nor is replaced by older ones.
 */
using Plukit.Base;
using Dornenor.Logic;

namespace Dornenor.Notifications {
	public class ItemReceivedNotification : Notification {
		public ItemStack Item { get; private set; }

		private long _displayRevision;

		internal ItemReceivedNotification(Timestep step)
			: base(step) {
		}

		/// <summary>
		/// Replaces the base behaviour: the counts are summed, so a stack of 3 combined with one of
		/// 2 gives 5, and the other's cleanup step is taken. CombinedCount is left unchanged.
		/// </summary>
		public override void CombineFrom(Notification other) {
			var cast = other as ItemReceivedNotification;
			Item = new ItemStack(Item.Item, Item.Count + cast.Item.Count);
			CleanupStep = cast.CleanupStep;
		}

		public override bool ShouldReplaceWith(Notification other) {
			var cast = other as ItemReceivedNotification;
			if (cast == null)
				return false;

			// Replacement needs the same item, the same revision and a strictly larger stack: a
			// stack of 3 is replaced by one of 5, but not by another of 3.
			return Item.Item.Same(cast.Item.Item) && _displayRevision == cast._displayRevision && Item.Count < cast.Item.Count;
		}

		public override void AssignFrom(Notification other) {
			base.AssignFrom(other);
			var cast = other as ItemReceivedNotification;
			Item = new ItemStack(cast.Item.Item, cast.Item.Count);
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
			// The quantity comes from the item blob's "quantity" entry, and the revision defaults
			// to 0 when it is absent.
			Item = new ItemStack(GameContext.ItemDatabase.SpawnItem(itemBlob, Item.Item), (int) itemBlob.GetLong("quantity"));
			_displayRevision = blob.GetLong("displayRevision", 0);
		}

		public override string GetTranslatedText() {
			return Item.Item.GetItemTranslation(ClientContext.LanguageDatabase);
		}

		public override bool Equals(object other) {
			var cast = other as ItemReceivedNotification;
			if (cast == null)
				return false;

			return Item.Item.Same(cast.Item.Item) && _displayRevision == cast._displayRevision;
		}

		public override int GetHashCode() {
			unchecked { return base.GetHashCode() ^ Item.GetHashCode() ^ (int) _displayRevision; }
		}
	}
}
