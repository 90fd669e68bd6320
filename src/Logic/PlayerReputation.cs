/*
 * Tracks reputation per villager, the list of villagers available as roomies, and a cache of
 * reputation levels, with a revision counter gating Store and Restore. The mutators also write
 * straight into a caller-supplied storage blob and bump the revision. Store rewrites everything
 * into a blob only when that blob's revision differs. Restore reloads when the revisions differ
 * and recomputes the level cache for every known villager. InnerRestore reads every scalar entry
 * except "revision" as a reputation value.
 */
using System.Collections.Generic;
using Plukit.Base;
using Dornenor.Player;
using Dornenor.Reputation;

namespace Dornenor.Logic
{
	public class PlayerReputation {
		private Dictionary<string, int> _reputation;
		/// <summary>
		/// Starts at -1, the same default Store and Restore use for a missing revision, so while it
		/// is still -1, neither acts on a blob without a revision.
		/// </summary>
		private int _revision = -1;
		private Dictionary<string, ReputationLevel> _levels = new Dictionary<string, ReputationLevel>();
		private readonly List<string> _availableRoomies = null;

		public PlayerReputation() {
			_reputation = new Dictionary<string, int>();
			_availableRoomies = new List<string>();
		}

		public void SetRoomieAvailable(string npc, Blob storage) {
			if(_availableRoomies.Contains(npc)) return;
			Blob availableRoomies = storage.FetchBlob("availableRoomies");
			// Appended under the next index key, with the count updated. With two roomies stored,
			// a third goes under "2" and the count becomes 3. A villager already listed is
			// ignored.
			availableRoomies.SetString(IntegerStrings.ToString(_availableRoomies.Count), npc);
			_availableRoomies.Add(npc);
			availableRoomies.SetLong("count", _availableRoomies.Count);
			_revision++;
		}

		public bool CanBeRoomie(string npc) {
			return _availableRoomies.Contains(npc);
		}

		public void UpdateReputation(string npc, int amount, Blob storage, PlayerEntityLogic player) {
			int value;
			if(!_reputation.TryGetValue(npc, out value)) {
				value = 0;
			}

			// A villager with no entry starts from 0.
			int newValue = value + amount;
			_reputation[npc] = newValue;
			storage.SetLong(npc, newValue);
			_revision++;

			if(player != null)
			{
				// The level reached by the new value is registered as an achievement on each call
				// that passes a player, but the _levels cache is not updated here.
				ReputationLevel newLevel = GameContext.ReputationDatabase.GetCurrentReputationLevel(newValue);
				player.Achievements().RegisterMiscAchievement(newLevel.Code);
			}
			
		}


		public void SetReputation(string npc, int amount, Blob storage) {
			_reputation[npc] = amount;
			storage.SetLong(npc, amount);
			_revision++;
		}

		public void Store(Blob blob) {
			// Writes happen only when the target blob's revision differs from the held one.
			if(blob.GetLong("revision", -1) != _revision) {
				blob.SetLong("revision", _revision);
				foreach(KeyValuePair<string, int> pair in _reputation) {
					blob.SetLong(pair.Key, pair.Value);
				}

				Blob availableRoomies = blob.FetchBlob("availableRoomies");

				for(int i = 0; i < _availableRoomies.Count; i++) {
					availableRoomies.SetString(IntegerStrings.ToString(i), _availableRoomies[i]);
				}

				availableRoomies.SetLong("count", _availableRoomies.Count);
			}
		}

		public void Restore(Blob blob) {
			if(blob.GetLong("revision", -1) != _revision) {
				// InnerRestore merges: villagers absent from the blob keep their in-memory values,
				// while the roomie list is replaced.
				_revision = (int)blob.GetLong("revision");
				InnerRestore(blob);
				if(_levels == null) _levels = new Dictionary<string, ReputationLevel>();
				foreach (KeyValuePair<string, int> pair in _reputation)
				{
					ReputationLevel newLevel = GameContext.ReputationDatabase.GetCurrentReputationLevel(GetReputation(pair.Key));
					_levels[pair.Key] = newLevel;
				}
				
			}
		}


		public void RestoreFromPersistence(Blob blob) {
			InnerRestore(blob);
			// The bump makes the next Store write, even against a blob that already holds the
			// previous revision.
			_revision++;
		}

		public void InnerRestore(Blob blob) {
			foreach(KeyValuePair<string, BlobEntry> pair in blob.KeyValueIteratable) {
				// Nested blobs such as availableRoomies and the revision entry are skipped; every
				// other entry is read as a villager's reputation.
				if(pair.Value.Kind == BlobEntryKind.Blob || pair.Value.Kind == BlobEntryKind.BlobArray) continue;
				if(pair.Key == "revision") continue;
				_reputation[pair.Key] = (int)pair.Value.GetLong();
			}

			// The roomie list is rebuilt from the indexed keys 0 to count - 1.
			_availableRoomies.Clear();
			Blob availableRoomies = blob.FetchBlob("availableRoomies");

			for(int i = 0; i < availableRoomies.GetLong("count", 0); i++) {
				_availableRoomies.Add(availableRoomies.GetString(IntegerStrings.ToString(i)));
			}
		}

		public int GetReputation(string npc) {
			int value;
			if(!_reputation.TryGetValue(npc, out value)) return 0;
			return value;
		}

		public string GetReputationIcon(string npc) {
			ReputationLevel level;
			// Unknown villagers get the level for reputation 0, cached for later calls.
			if(!_levels.TryGetValue(npc, out level))
			{
				level = GameContext.ReputationDatabase.GetCurrentReputationLevel(0);
				_levels[npc] = level;
			}
			
			return level.Icon;
		}
	}
}
