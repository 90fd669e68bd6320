/*
 * Counts gameplay statistics and quest completions in memory and saves them as JSON. Every method
 * locks on the instance, so updates from several threads are serialized with the save. Initialize
 * must run first, because UpdateStatistic and WriteFull look up each statistic in a map that only
 * Initialize fills.
 */
namespace Dornenor.Server {
    using System;
    using System.Collections.Generic;
    using System.IO;
    using Items;
    using Plukit.Base;

    public class StatisticsMonitor {
        private readonly Dictionary<Statistic, Holder<int>> _stats = new Dictionary<Statistic, Holder<int>>();
        private readonly Dictionary<string, int> _completedQuests = new Dictionary<string, int>();
        
        public void Initialize() {
            lock (this) {
                // Clearing first makes a repeated Initialize reset all counters to zero instead of
                // failing on duplicate keys.
                _stats.Clear();
                foreach (Statistic stat in Enum.GetValues(typeof(Statistic))) {
                    _stats.Add(stat, new Holder<int>());
                }
            }
        }

        public void UpdateStatistic(Statistic stat, int count = 1) {
            lock (this) {
                Holder<int> value = _stats[stat];
                value.Value += count;
            }
        }

        public void UpdateStatistic(Item item, Statistic stat, int count = 1) {
            // The item is ignored; only the statistic is counted.
            UpdateStatistic(stat, count);
        }

        public void SetQuestCompleted(string code) {
            lock (this) {
                int count;
                // A code seen for the first time starts at zero, so its first completion stores 1.
                if (!_completedQuests.TryGetValue(code, out count)) count = 0;
                _completedQuests[code] = count + 1;
            }
        }

        public void Dispose() {
            WriteFull();
        }

        public void WriteFull() {
            lock (this) {
                try {
                    string path = PathFacade.GetFullPath("stats.json");
                    Blob stats = BlobAllocator.Blob(true);
                    foreach (Enum enumValue in Enum.GetValues(typeof(Statistic))) {
                        stats.SetLong(enumValue.ToString(), _stats[(Statistic) enumValue].Value);
                    }
                    // Quest counts sit in a nested quests object beside the statistic fields.
                    Blob quests = stats.FetchBlob("quests");
                    foreach (KeyValuePair<string, int> pair in _completedQuests) {
                        quests.SetLong(pair.Key, pair.Value);
                    }
                    // The JSON is built in memory first, so a serialization failure is thrown
                    // before AtomicFile.WriteStream is called.
                    using (MemoryStream memoryStream = new MemoryStream()) {
                        stats.SaveJsonStream(memoryStream);
                        memoryStream.Seek(0, SeekOrigin.Begin);
                        AtomicFile.WriteStream(path, memoryStream);
                    }
                    Blob.Deallocate(ref stats);
                } catch (Exception e) {
                    Logger.LogException(e);
                }
            }
        }
    }
}
