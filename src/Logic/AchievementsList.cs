/*
 * Tracks a player entity's achievements, keyed by code, and saves them into the entity's
 * "achievements" sub-blob. Each game event becomes a short-lived progress blob whose "type" field
 * names the event, and that blob is offered to every achievement. Any match sets the store and
 * progress flags. The first time a matching achievement is unlocked and has rewards, a one-off
 * self mail is sent. Store writes the achievements in groups of ten and bumps a revision. Restore
 * reloads only when the stored revision differs from the one held here, and it also reads an older
 * flat layout marked by version 0.
 */
using System;
using System.Collections.Generic;
using Plukit.Base;
using Dornenor.Achievements;
using Dornenor.Items;
using Dornenor.Notifications;
using Dornenor.Player;

namespace Dornenor.Logic
{
	public class AchievementsList
	{
		private readonly Blob _blob;
		private readonly Dictionary<string, Achievement> _achieves;
		private readonly Entity _entity;

		/// <summary>
		/// Counts this list's own stores, so Restore can skip a blob that has not changed since
		/// this instance last wrote it.
		/// </summary>
		private int _revision = 0;
		/// <summary>
		/// All three start true: the first Store always writes, the first poll reports progress,
		/// and the first rewarded unlock sends mail.
		/// </summary>
		private bool _needsStore = true;
		private bool _progressMade = true;
		private bool _firstReward = true;

		public AchievementsList(Entity entity)
		{
			_entity = entity;
			_blob = _entity.Blob.FetchBlob("achievements");
			// Seeds one entry per achievement in the database, keyed by config code, before any
			// saved state is read.
			_achieves = GameContext.AchievementDatabase.GetAllAchievements().ToStringKeyedDictionary(x => x.Config.Code);
		}

		public void Store()
		{
			// Nothing has changed since the last store, so the blob is left as it is.
			if (!_needsStore) return;
			_needsStore = false;
			_revision++;
			_blob.SetLong("revision", _revision);
			_blob.SetLong("version", 1);
			_blob.SetBool("progressMade", _progressMade);
			_blob.SetBool("firstReward", _firstReward);
			// The value written just above is the one from before this reset, so after a Store,
			// GetProgressedAchievements reports nothing until new progress is registered.
			_progressMade = false;

			var index = 0;
			Blob half = null;
			var halfIndex = -1;

			foreach (var pair in _achieves)
			{
				// Entries are split into child blobs of ten: index 23 goes to group "2", entry
				// "3". A new group blob is fetched only when the group number changes.
				if (halfIndex != index / 10)
				{
					halfIndex = index / 10;
					half = _blob.FetchBlob(halfIndex.ToString());
				}

				var entry = half.FetchBlob((index % 10).ToString());
				pair.Value.Store(entry.FetchBlob("achievement"));
				index++;
			}
			// The count lets Restore loop without listing child keys.
			_blob.SetLong("count", index);
		}

		public void Restore()
		{
			// A missing revision reads as -1. That never equals the starting 0, and a stored
			// revision is at least 1, so the first restore always goes ahead.
			var revision = (int)_blob.GetLong("revision", -1);
			if (revision == _revision) return;
			_revision = revision;
			_progressMade = _blob.GetBool("progressMade", true);
			_firstReward = _blob.GetBool("firstReward", true);

			// Version 0, or no version, means the flat layout, where entries sit directly under
			// "0", "1" and so on.
			if (_blob.GetLong("version", 0) == 0)
			{
				for (var i = 0; i < _blob.GetLong("count", 0); i++)
				{
					var entry = _blob.GetBlob(i.ToString()).GetBlob("achievement");
					var code = entry.GetString("code", null);

					Achievement achievement;
					// An entry whose code is not already known is rebuilt from the database using
					// the saved entry. If the database returns null, the entry is dropped.
					if (!_achieves.TryGetValue(code, out achievement))
					{
						achievement = GameContext.AchievementDatabase.GetAchievement(entry);
						if (achievement != null)
						{
							achievement.Restore(entry);
							_achieves.Add(code, achievement);
						}
					}
					else
					{
						achievement.Restore(entry);
					}
				}
			}
			else
			{
				// Same group-of-ten addressing that Store uses.
				Blob half = null;
				var halfIndex = -1;

				for (var i = 0; i < _blob.GetLong("count", 0); i++)
				{
					if (halfIndex != i / 10)
					{
						halfIndex = i / 10;
						half = _blob.FetchBlob(halfIndex.ToString());
					}
					var entry = half.GetBlob((i % 10).ToString()).GetBlob("achievement");
					var code = entry.GetString("code", null);

					Achievement achievement;
					if (!_achieves.TryGetValue(code, out achievement))
					{
						achievement = GameContext.AchievementDatabase.GetAchievement(entry);
						if (achievement != null)
						{
							achievement.Restore(entry);
							_achieves.Add(code, achievement);
						}
					}
					else
					{
						achievement.Restore(entry);
					}
				}
			}
		}

		public void RestoreFrom(Blob blob)
		{
			// Merges the incoming data into the held blob. Whether anything is reloaded then
			// depends on the revision left after the merge.
			_blob.MergeFrom(blob, false);
			Restore();
		}

		private bool MatchAndRegisterProgress(Blob progress)
		{
			var dirty = false;
			var unlocked = false;
			foreach (var pair in _achieves)
			{
				// The loop goes on after a match, so one event can advance several achievements.
				if (!pair.Value.MatchAndRegisterProgress(_entity, progress, this, false)) { continue; }
				dirty = true;
				if (pair.Value.Unlocked && pair.Value.Config.Rewards.Length != 0)
				{
					unlocked = true;
				}
			}

			if (dirty)
			{
				_needsStore = true;
				_progressMade = true;
			}

			// _firstReward is stored with the list, so the reward mail goes out at most once per
			// saved list.
			if (unlocked && _firstReward)
			{
				_firstReward = false;
				SetSendRewardMail();
			}
			return dirty;
		}

		public bool RegisterTalkToProgress(string npcCode)
		{
			// Each Register method builds its event blob this way and frees it through
			// DisposableBlob once matching returns.
			var blob = BlobAllocator.Blob(true);
			blob.SetString("type", "talkTo");
			blob.SetString("npc", npcCode);
			using (new DisposableBlob(blob)) {
				return MatchAndRegisterProgress(blob);
			}
		}

		public bool RegisterMiscAchievement(string key)
		{
			// An empty key throws instead of matching nothing.
			if (key.IsNullOrEmpty()) { throw new Exception("No Misc Achievement key set"); }
			var blob = BlobAllocator.Blob(true);
			blob.SetString("type", "misc");
			blob.SetString("key", key);
			using (new DisposableBlob(blob)) {
				return MatchAndRegisterProgress(blob);
			}
		}

		public bool RegisterItemCollectionProgress(ItemStack stack)
		{
			// A null stack registers nothing and reports no progress.
			if (stack.IsNull()) return false;

			var blob = BlobAllocator.Blob(true);
			blob.SetString("type", "collectItems");
			blob.SetLong("quantity", stack.Count);
			stack.Store(blob.FetchBlob("item"));
			using (new DisposableBlob(blob)) {
				return MatchAndRegisterProgress(blob);
			}
		}

		public bool RegisterItemCraftProgress(ItemStack stack)
		{
			if (stack.IsNull()) return false;

			var blob = BlobAllocator.Blob(true);
			blob.SetString("type", "craftItems");
			blob.SetLong("quantity", stack.Count);
			stack.Store(blob.FetchBlob("item"));
			using (new DisposableBlob(blob)) {
				return MatchAndRegisterProgress(blob);
			}
		}

		public bool RegisterItemDiscardProgress(ItemStack stack, string consumedBy)
		{
			if (stack.IsNull()) return false;

			var blob = BlobAllocator.Blob(true);
			blob.SetString("type", "discardItems");
			blob.SetString("givenBy", consumedBy);
			blob.SetLong("quantity", stack.Count);
			stack.Store(blob.FetchBlob("item"));
			using (new DisposableBlob(blob)) {
				return MatchAndRegisterProgress(blob);
			}
		}

		public bool RegisterItemPlantProgress(Item item)
		{
			if (item == Item.NullItem) return false;

			var blob = BlobAllocator.Blob(true);
			blob.SetString("type", "plantItems");
			item.Store(blob.FetchBlob("item"));
			using (new DisposableBlob(blob)) {
				return MatchAndRegisterProgress(blob);
			}
		}

		public bool RegisterWaterCropProgress(bool dirt)
		{
			var blob = BlobAllocator.Blob(true);
			blob.SetString("type", "waterCrop");
			blob.SetBool("dirt", dirt);
			using (new DisposableBlob(blob)) {
				return MatchAndRegisterProgress(blob);
			}
		}

		public bool RegisterOrderItemProgress(ItemStack stack)
		{
			if (stack.IsNull()) return false;

			var blob = BlobAllocator.Blob(true);
			blob.SetString("type", "orderItems");
			stack.Item.Store(blob.FetchBlob("item"));
			blob.SetLong("quantity", stack.Count);
			using (new DisposableBlob(blob)) {
				return MatchAndRegisterProgress(blob);
			}
		}

		public bool RegisterSellItemProgress(ItemStack stack)
		{
			if (stack.IsNull()) return false;

			var blob = BlobAllocator.Blob(true);
			blob.SetString("type", "sellItems");
			stack.Item.Store(blob.FetchBlob("item"));
			blob.SetLong("quantity", stack.Count);
			using (new DisposableBlob(blob))
			{
				return MatchAndRegisterProgress(blob);
			}
		}

		public bool RegisterPlaceItemProgress(Item item)
		{
			if (item == Item.NullItem) return false;

			var blob = BlobAllocator.Blob(true);
			blob.SetString("type", "placeItems");
			item.Store(blob.FetchBlob("item"));
			using (new DisposableBlob(blob))
			{
				return MatchAndRegisterProgress(blob);
			}
		}

		public bool IsUnlocked(AchievementConfiguration a)
		{
			// Throws KeyNotFoundException if the code is not in the list. GetAchievement,
			// AchievementHasNewProgress and StoreAchievementDisplayProgress do the same.
			return _achieves[a.Code].Unlocked;
		}

		internal Achievement GetAchievement(AchievementConfiguration a)
		{
			return _achieves[a.Code];
		}

		internal void NotifyAchievementUnlocked(Achievement a)
		{
			var registry = _entity.PlayerEntityLogic;
			if (registry == null) return;
			// The notification shows the translated "<code>.name" text of the achievement.
			var notice = GameContext.NotificationDatabase.CreateNotificationFromCode("dornenor.notifications.AchievementUnlocked", _entity.Step, NotificationParams.CreateFromTranslation(a.Config.Code + ".name"), false);
			registry.ShowNotification(notice);
		}

		internal bool FriendlyUnlockAchievement(bool creativeMode, string code)
		{
			Achievement achievement;
			if (!_achieves.TryGetValue(code, out achievement)) { return false; }
			// Unlike ForceUnlockAchievement, this path also shows the unlock notification. Both
			// return false for an unknown code.
			achievement.FriendlyUnlock(creativeMode);
			NotifyAchievementUnlocked(achievement);
			_needsStore = true;
			_progressMade = true;
			return true;
		}

		public bool ForceUnlockAchievement(EntityUniverseFacade facade, string code)
		{
			Achievement achievement;
			if (!_achieves.TryGetValue(code, out achievement)) { return false; }
			achievement.ForceUnlock(facade);
			_needsStore = true;
			_progressMade = true;
			return true;
		}

		private void SetSendRewardMail()
		{
			var registry = _entity.PlayerEntityLogic;
			if (registry != null) { registry.SendSelfMail("dornenor.mail.AchievementReward"); }
		}

		public bool AchievementHasNewProgress(AchievementConfiguration a, bool reset)
		{
			return _achieves[a.Code].HasProgressChanged(reset);
		}

		public void StoreAchievementDisplayProgress(Entity avatar, AchievementConfiguration a, Blob store)
		{
			_achieves[a.Code].StoreProgressForDisplay(avatar, store);
		}

		public bool GetProgressedAchievements(List<Achievement> achievements)
		{
			achievements.Clear();
			// Returns false with an empty list when nothing progressed since the last call or
			// store. The list-wide flag is cleared here.
			if (!_progressMade) return false;
			_progressMade = false;
			foreach (var pair in _achieves)
			{
				var a = pair.Value;
				// Passing true also resets each achievement's own change marker, so every change
				// is reported once.
				if (!AchievementHasNewProgress(a.Config, true)) { continue; }
				achievements.Add(a);
			}
			return achievements.Count > 0;
		}

		public AchievementConfiguration GetFirstEver()
		{
			foreach (var pair in _achieves)
			{
				// Returns the first starter achievement in dictionary enumeration order, or null
				// if there is none.
				if (pair.Value.Config.StarterAchievement)
				{
					return pair.Value.Config;
				}
			}
			return null;
		}

		public AchievementConfiguration GetFirstLockedAchievement()
		{
			foreach (var pair in _achieves)
			{
				// Picks the first achievement that is still locked and whose prerequisite is
				// either absent or already unlocked.
				if ((pair.Value.Config.Requirement == null || IsUnlocked(pair.Value.Config.Requirement)) && !pair.Value.Unlocked)
				{
					return pair.Value.Config;
				}
			}
			return null;
		}

		public List<Achievement> GetAllUnlockedAchievements()
		{
			var retval = new List<Achievement>();
			foreach (var pair in _achieves) {
				if (pair.Value.Unlocked) retval.Add(pair.Value);
			}
			return retval;
		}

		public bool RequirementsMet(AchievementConfiguration a)
		{
			// A requirement whose code is not in the list throws instead of returning false.
			return a.Requirement == null || _achieves[a.Requirement.Code].Unlocked;
		}

		public void Clear()
		{
			_needsStore = true;
			_achieves.Clear();
			// Replaces every achievement with fresh instances from the database. The revision and
			// the progress and reward flags keep their values.
			_achieves.AddAll(GameContext.AchievementDatabase.GetAllAchievements().ToStringKeyedDictionary(x => x.Config.Code));
		}

		/// <summary>
		/// A struct wrapper, so a using block can hand the allocated event blob back through
		/// Blob.Deallocate.
		/// </summary>
		private struct DisposableBlob : IDisposable
		{
			private Blob _blob;
			public DisposableBlob(Blob blob) { _blob = blob; }
			public void Dispose() { Blob.Deallocate(ref _blob); }
		}
	}
}
