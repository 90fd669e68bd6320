/*
 * Records which quests have expired, by id, and which quest each villager is involved in as giver
 * or target. A quest whose giver and target differ is held under both villager ids. Accepting a
 * quest concludes any quest its giver already holds. Concluding removes the giver and target
 * entries and adds the id to the expired set. Persistence writes the expired ids in batches of ten
 * and each active quest under its villager id, and it reads back both the batched and an older
 * flat layout of expired ids.
 */
using System.Collections.Generic;
using Plukit.Base;
using Dornenor.Activities;
using Dornenor.Behavior;

namespace Dornenor.Logic {
	public class QuestLog {
		public void StorePersistenceData(Blob blob) {
			Blob completed = blob.FetchBlob("expired");

			// The count tells the reader how many keys to expect, and version 1 marks the batched
			// layout. For example, 23 ids fill batches "0" and "1" with ten each and batch "2"
			// with keys "0" to "2".
			completed.SetLong("count", _expiredQuests.Count);
			completed.SetLong("version", 1);
			int i = 0;
			int lastIndex = -1;
			Blob storageBlob = null;
			foreach(long id in _expiredQuests) {
				int batchNum = i / 10;
				if(lastIndex != batchNum) {
					lastIndex = batchNum;
					storageBlob = completed.FetchBlob(IntegerStrings.ToString(batchNum));
				}

				storageBlob.SetLong(IntegerStrings.ToString(i % 10), id);
				i++;
			}

			Blob activeQuests = blob.FetchBlob("active");
			foreach(KeyValuePair<VillagerId, Quest> keyValue in _activeQuests) {
				// A quest held under both giver and target is written once under each villager
				// key.
				keyValue.Value.StorePersistenceData(activeQuests.FetchBlob(keyValue.Key.ToString()));
			}
		}

		public void RestoreFromPersistenceData(Blob blob) {
			if(blob.Contains("expired")) {
				Blob completed = blob.GetBlob("expired");
				// Only the expired set is cleared. The active entries are added with
				// Dictionary.Add, which throws on a villager key already present, so this expects
				// an empty active set.
				_expiredQuests.Clear();
				if(completed.GetLong("version", 0) == 0)
				{
					for(int i = 0; i < completed.GetLong("count", 0); i++) {
						_expiredQuests.Add(completed.GetLong(IntegerStrings.ToString(i)));
					}
				}
				else
				{
					int lastIndex = -1;
					Blob storageBlob = null;
					for(int i = 0; i < completed.GetLong("count", 0); i++)
					{
						int batchNum = i / 10;
						if(lastIndex != batchNum)
						{
							lastIndex = batchNum;
							storageBlob = completed.FetchBlob(IntegerStrings.ToString(batchNum));
						}

						_expiredQuests.Add(storageBlob.GetLong(IntegerStrings.ToString(i % 10)));
					}
				}
			}

			if(blob.Contains("active")) {
				foreach(KeyValuePair<string, BlobEntry> keyValue in blob.GetBlob("active").KeyValueIteratable) {
					string kind = keyValue.Value.Blob().GetString("kind");
					// The stored "kind" selects the builder in ServerContext.QuestDefBuilders that
					// rebuilds the definition, and each stored entry becomes its own quest
					// instance.
					_activeQuests.Add(VillagerId.Parse(keyValue.Key), ServerContext.QuestDefBuilders[kind].Restore(keyValue.Value.Blob()).Instance());
				}
			}
		}

		private readonly HashSet<long> _expiredQuests = new HashSet<long>();
		private readonly Dictionary<VillagerId, Quest> _activeQuests = new Dictionary<VillagerId, Quest>();

		public bool QuestIsCompleted(QuestDefinition quest) {
			return _expiredQuests.Contains(quest.ID);
		}

		public void AcceptQuest(QuestDefinition quest, IDirectorUniverseFacade facade) {
			Quest newQuest = quest.Instance();
			Quest existingQuest;
			if(_activeQuests.TryGetValue(quest.Giver, out existingQuest)) {
				Logger.WriteLine("Removing a villager quest: " + existingQuest.GetType() + " due to conflict with another: " + quest.GetType());
				ConcludeQuest(existingQuest.GetDefintion());
			}

			_activeQuests.Add(quest.Giver, newQuest);

			if(quest.Giver != quest.Target) {
				Quest existingTarget;
				// The target's current quest is concluded only if it has expired by today's day
				// and phase. Otherwise the target keeps it, and the new quest is reachable only
				// through the giver.
				if(_activeQuests.TryGetValue(quest.Target, out existingTarget) && existingTarget.HasExpired(facade.DayNightCycle().Day, facade.DayNightCycle().Phase)) {
					ConcludeQuest(existingTarget.GetDefintion());
				}

				if(!_activeQuests.ContainsKey(quest.Target)) _activeQuests.Add(quest.Target, newQuest);
			}
		}

		public bool TryGetQuestFromDefinition(QuestDefinition questDef, out Quest quest) {
			// Looked up by the giver only, so a definition is found under the giver's entry even
			// when a target also holds it.
			return _activeQuests.TryGetValue(questDef.Giver, out quest);
		}

		public void ConcludeQuest(QuestDefinition quest) {
			// The target entry is removed whatever quest it holds, and the id joins the expired
			// set even if the quest was never active.
			if(quest.Giver != quest.Target) _activeQuests.Remove(quest.Target);
			_activeQuests.Remove(quest.Giver);
			_expiredQuests.Add(quest.ID);
		}

		public bool TryGetQuestForVillager(VillagerId id, out Quest activeQuest) {
			return _activeQuests.TryGetValue(id, out activeQuest);
		}
	}
}
