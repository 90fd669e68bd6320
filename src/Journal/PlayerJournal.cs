/*
 * Keeps a player's journal on the server: every dialogue line heard, grouped by the villager in
 * the dialogue, story quests in the order they were first seen, and daily quests keyed by code.
 * The constructor rebuilds all three from the persistence blob, and each method that changes them
 * writes the change straight back into that blob. Store fills a separate blob for the client in
 * three sections, quests, dailies and the currently requested quest. It rewrites a section only
 * when that section's revision counter differs from the one already in the blob. ShowQuest,
 * RequestDailies and several of the changing methods bump these counters so the next Store resends
 * the section.
 */
using System;
using System.Collections.Generic;
using Plukit.Base;
using Dornenor.Behavior;
using Dornenor.Collections;
using Dornenor.Logic;
using Dornenor.Notifications;

namespace Dornenor.Journal
{
    public class PlayerJournal
    {
        /// <summary>
        /// Each villager's list index is the line id that quest entries refer to, so lines are only
        /// appended, never removed or reordered.
        /// </summary>
        private readonly Dictionary<string, List<JournalDialogueLine>> _dialogueByVillagers;
        private readonly Dictionary<string, JournalQuestEntry> _quests;
        /// <summary>
        /// Holds the same entries as _quests, in creation order; each entry's OrderIndex equals its
        /// position here and its persistence key.
        /// </summary>
        private readonly List<JournalQuestEntry> _orderedQuests;

        private readonly Dictionary<string, DailyJournalQuestEntry> _dailies;
        /// <summary>
        /// Reused scratch list, because dailies cannot be removed from the dictionary while it is
        /// being enumerated.
        /// </summary>
        private readonly List<string> _expiredQuestsForRemoval = new List<string>();
        private readonly Blob _persistenceBlob;

        public bool JournalUpdated { get; set; }

        private string _requestedQuest = "";
        private int _storeRevision = 0;
        /// <summary>
        /// With these starting values, the first Store writes quests and dailies, since 0 differs
        /// from the -1 default that is read. It skips the requested quest until ShowQuest raises
        /// this counter from -1 to 0.
        /// </summary>
        private int _selectedQuestRevision = -1;
        private int _dailyRevision = 0;

        public PlayerJournal(Blob persistenceBlob)
        {
            this._dialogueByVillagers = new Dictionary<string, List<JournalDialogueLine>>();
            this._quests = new Dictionary<string, JournalQuestEntry>();
            this._orderedQuests = new List<JournalQuestEntry>();
            this._dailies = new Dictionary<string, DailyJournalQuestEntry>();
            this._persistenceBlob = persistenceBlob;

            var questsBlob = this._persistenceBlob.FetchBlob("quests");
            var dialogueBlob = this._persistenceBlob.FetchBlob("dialogue");
            var dailiesBlob = this._persistenceBlob.FetchBlob("dailies");

            // Quests are restored in index order, so OrderIndex and list position line up; a
            // repeated code throws.
            for (var i = 0; i < questsBlob.GetLong("count", 0L); i++)
            {
                var entry = new JournalQuestEntry();
                entry.Restore(questsBlob.FetchBlob(IntegerStrings.ToString(i)));
                this._orderedQuests.Add(entry);
                if (this._quests.ContainsKey(entry.QuestCode)) throw new Exception("Duplicate persisted quest with code: " + entry.QuestCode);
                this._quests.Add(entry.QuestCode, entry);
            }

            foreach (var pair in dailiesBlob.KeyValueIteratable)
            {
                // Entries of kind BlobList are skipped; every other entry is restored as a daily
                // keyed by its blob key.
                if (pair.Value.Kind == BlobEntryKind.BlobList) continue;
                var entry = new DailyJournalQuestEntry();
                entry.Restore(pair.Value.Blob());
                this._dailies.Add(pair.Key, entry);
            }

            foreach (var pair in dialogueBlob.KeyValueIteratable)
            {
                var dialogues = new List<JournalDialogueLine>();
                var villagerDialogue = pair.Value.Blob();
                // Each villager's lines are read back by index, so their positions, and the quest
                // references that point to them, are kept.
                for (var i = 0; i < villagerDialogue.GetLong("count", 0L); i++)
                {
                    var line = new JournalDialogueLine("", "");
                    line.Restore(villagerDialogue.FetchBlob(IntegerStrings.ToString(i)));
                    dialogues.Add(line);
                }

                this._dialogueByVillagers.Add(pair.Key, dialogues);
            }
        }

        public void ShowQuest(string quest)
        {
            // Unknown codes are ignored, so the requested quest names an existing entry at the
            // time of the call.
            if (!this._quests.ContainsKey(quest)) return;
            this._requestedQuest = quest;
            this._selectedQuestRevision++;
        }

        /// <summary>
        /// Only forces the dailies section to be resent on the next Store.
        /// </summary>
        public void RequestDailies()
        {
            _dailyRevision++;
        }

        public void AddLine(string inDialogueWith, string speaker, string giverCode, string tline, NotificationParams args, string questName)
        {
            List<JournalDialogueLine> lines;
            if (!this._dialogueByVillagers.TryGetValue(inDialogueWith, out lines))
            {
                lines = new List<JournalDialogueLine>();
                this._dialogueByVillagers.Add(inDialogueWith, lines);
            }
            
            // If this villager already has a line with this translation code, the call ends here,
            // so repeated dialogue adds neither a line nor a quest reference.
            foreach (var line in lines)
            {
                if (line.TranslationCode == tline) return;
            }
            
            var displayLine = new JournalDialogueLine(speaker, tline, args);
            lines.Add(displayLine);
            this.JournalUpdated = true;
            // The new line's persistence key is its index, lines.Count - 1, and the villager's
            // stored count is updated to match.
            displayLine.Store(this._persistenceBlob.FetchBlob("dialogue").FetchBlob(inDialogueWith).FetchBlob(IntegerStrings.ToString(lines.Count - 1)));
            this._persistenceBlob.FetchBlob("dialogue").FetchBlob(inDialogueWith).SetLong("count", lines.Count);

            if (!questName.IsNullOrEmpty())
            {
                JournalQuestEntry entry;
                if (!this._quests.TryGetValue(questName, out entry))
                {
                    JournalQuestDefinition definition;
                    if (GameContext.JournalQuestDatabase.TryGetQuestDefinition(questName, out definition))
                    {
                        // A definition with a giver code supplies both giver fields. Otherwise, or
                        // when there is no definition, the villager in the dialogue and the
                        // caller's giverCode are used.
                        if (!definition.QuestGiverCode.IsNullOrEmpty()) 
                            entry = new JournalQuestEntry(this._orderedQuests.Count, questName, definition.QuestGiverNameCode, definition.QuestGiverCode);
                        else 
                            entry = new JournalQuestEntry(this._orderedQuests.Count, questName, inDialogueWith, giverCode);
                    }
                    else entry = new JournalQuestEntry(this._orderedQuests.Count, questName, inDialogueWith, giverCode);
                    // A new quest gets an OrderIndex equal to the current count, which keeps the
                    // dictionary, the ordered list and the persisted keys in step.
                    this._quests.Add(questName, entry);
                    this._orderedQuests.Add(entry);
                    this._persistenceBlob.FetchBlob("quests").SetLong("count", this._orderedQuests.Count);
                    this._storeRevision++;
                }
                // The reference is filed under inDialogueWith rather than speaker, because the
                // line was just added to that villager's list; for example, the third line in that
                // list is recorded as index 2.
                entry.AddLine(lines.Count - 1, inDialogueWith);
                entry.Store(this._persistenceBlob.FetchBlob("quests").FetchBlob(IntegerStrings.ToString(entry.OrderIndex)));
            }
        }

        public void AddDailyLine(string questCode, string questTitle, int expiry, string speaker, string speakerCode, string tline, NotificationParams args)
        {
            // Marks the journal as updated even when the entry already exists.
            this.JournalUpdated = true;
            DailyJournalQuestEntry entry;
            if (!this._dailies.TryGetValue(questCode, out entry))
            {
                // The polaroid comes from the speaker's villager definition and is only fetched
                // when the daily is first created.
                VillagerDefinition villagerDefinition = ServerContext.VillagerDefinitionDatabase.Get(speakerCode);
                var polaroid = villagerDefinition.Polaroid;

                // The daily's QuestCode holds questTitle, while the dictionary and the persistence
                // key use questCode.
                entry = new DailyJournalQuestEntry(questTitle, speaker, polaroid, expiry);
                this._dailies.Add(questCode, entry);
                this._dailyRevision++;
            }
            entry.AddLine(speaker, tline, args);
            // The whole entry, lines included, is rewritten under its code on every call.
            entry.Store(this._persistenceBlob.FetchBlob("dailies").FetchBlob(questCode));
        }

        public void DeleteDailyQuest(string code)
        {
            this._dailies.Remove(code);
            this._persistenceBlob.FetchBlob("dailies").Delete(code);
            this._dailyRevision++;
        }

        /// <summary>
        /// Flags the universe as cheated, then creates the quest from the villager if it is missing
        /// and completes it. Unlike CompleteQuest, it records no completion statistic.
        /// </summary>
        public void ForceCompleteQuest(string code, Villager villager, EntityUniverseFacade facade)
        {
            facade.SetCheated();
            JournalQuestEntry entry;
            if (!this._quests.TryGetValue(code, out entry))
            {
                entry = new JournalQuestEntry(this._orderedQuests.Count, code, villager.GetNameCode(), villager.GetCode());
                this._quests.Add(code, entry);
                this._orderedQuests.Add(entry);
                this._persistenceBlob.FetchBlob("quests").SetLong("count", this._orderedQuests.Count);
            }

            entry.CompleteQuest();
            entry.Store(this._persistenceBlob.FetchBlob("quests").FetchBlob(IntegerStrings.ToString(entry.OrderIndex)));
            this._storeRevision++;
        }

        /// <summary>
        /// Does the same as the other overload, but takes the giver codes directly and does not
        /// flag cheating.
        /// </summary>
        public void ForceCompleteQuest(string code, string villagerNameCode, string villagerCode)
        {
            JournalQuestEntry entry;
            if (!this._quests.TryGetValue(code, out entry))
            {
                entry = new JournalQuestEntry(this._orderedQuests.Count, code, villagerNameCode, villagerCode);
                this._quests.Add(code, entry);
                this._orderedQuests.Add(entry);
                this._persistenceBlob.FetchBlob("quests").SetLong("count", this._orderedQuests.Count);
            }

            entry.CompleteQuest();
            entry.Store(this._persistenceBlob.FetchBlob("quests").FetchBlob(IntegerStrings.ToString(entry.OrderIndex)));
            this._storeRevision++;
        }

        /// <summary>
        /// Only quests already in the journal can be completed; an unknown code changes nothing and
        /// records no statistic.
        /// </summary>
        public void CompleteQuest(string code)
        {
            JournalQuestEntry entry;
            if (!this._quests.TryGetValue(code, out entry))
            {
                return;
            }

            ServerContext.Statistics.SetQuestCompleted(code);
            entry.CompleteQuest();
            entry.Store(this._persistenceBlob.FetchBlob("quests").FetchBlob(IntegerStrings.ToString(entry.OrderIndex)));
            this._storeRevision++;
        }

        /// <summary>
        /// Records the statistic and persists the completed daily, then bumps the daily revision so
        /// that the client is sent the change.
        /// </summary>
        public void CompleteDailyQuest(string code)
        {
            DailyJournalQuestEntry entry;
            if (!this._dailies.TryGetValue(code, out entry))
            {
                return;
            }
            ServerContext.Statistics.SetQuestCompleted(code);
            entry.CompleteQuest();
            entry.Store(this._persistenceBlob.FetchBlob("dailies").FetchBlob(code));
            this._dailyRevision++;
        }

        /// <summary>
        /// An unknown code counts as not complete, and IsQuestActive also returns false for it.
        /// </summary>
        public bool IsQuestComplete(string code)
        {
            JournalQuestEntry entry;
            if (!this._quests.TryGetValue(code, out entry))
            {
                return false;
            }

            return entry.Complete;
        }

        public bool IsQuestActive(string code)
        {
            JournalQuestEntry entry;
            if (!this._quests.TryGetValue(code, out entry))
            {
                return false;
            }

            return !entry.Complete;
        }

        public bool HasQuest(string code)
        {
            return this._quests.ContainsKey(code);
        }

        public void ExpireDailyQuests(int day)
        {
            foreach (var pair in _dailies)
            {
                // The comparison is strictly less than: a daily with ExpiryDate 5 is still open on
                // day 5 and expires when this is called with day 6.
                if (pair.Value.ExpiryDate < day)
                {
                    pair.Value.Expire();
                    // Already expired entries match again and are marked and stored again on each
                    // call.
                    pair.Value.Store(this._persistenceBlob.FetchBlob("dailies").FetchBlob(pair.Key));
                }
            }
        }

        public void RemoveOldDailyQuests(int day)
        {
            this._expiredQuestsForRemoval.Clear();
            foreach (KeyValuePair<string, DailyJournalQuestEntry> pair in this._dailies)
            {
                // An entry that is both expired and complete is listed twice; the second
                // Dictionary.Remove finds nothing and returns false.
                if (pair.Value.Expired) _expiredQuestsForRemoval.Add(pair.Key);
                if (pair.Value.Complete) _expiredQuestsForRemoval.Add(pair.Key);
            }

            foreach (var code in this._expiredQuestsForRemoval)
            {
                this._dailies.Remove(code);
                this._persistenceBlob.FetchBlob("dailies").Delete(code);
            }
            // The revision changes only when something was removed.
            if (this._expiredQuestsForRemoval.Count > 0) this._dailyRevision++;
        }

        public void Store(Blob blob)
        {
            // A missing revision reads as -1, so a fresh client blob always receives the quests
            // section.
            if (blob.GetLong("revision", -1L) != _storeRevision)
            {
                blob.SetLong("revision", this._storeRevision);
                var orderedQuestsBlob = blob.FetchBlob("orderedQuests");
                // Every quest is rewritten, line references included.
                orderedQuestsBlob.SetBlobListCount(_orderedQuests.Count);

                for (var i = 0; i < this._orderedQuests.Count; i++)
                {
                    this._orderedQuests[i].Store(orderedQuestsBlob.FetchBlob(IntegerStrings.ToString(i)));
                }
            }

            if (blob.GetLong("dailyRevision", -1L) != _dailyRevision)
            {
                blob.SetLong("dailyRevision", this._dailyRevision);
                var dailyQuestsBlob = blob.FetchBlob("dailies");
                // Entries are written by key, and removed dailies are deleted from this blob.
                var staleDailies = new List<string>();
                // Stale keys are gathered before any Delete, so the blob is not changed while it
                // is being iterated.
                foreach (var pair in dailyQuestsBlob.KeyValueIteratable)
                {
                    if (!this._dailies.ContainsKey(pair.Key)) staleDailies.Add(pair.Key);
                }
                foreach (var code in staleDailies)
                {
                    dailyQuestsBlob.Delete(code);
                }
                foreach (var pair in this._dailies)
                {
                    pair.Value.Store(dailyQuestsBlob.FetchBlob(pair.Key));
                }
            }

            if (blob.GetLong("questRevision", -1L) != _selectedQuestRevision)
            {
                blob.SetLong("questRevision", this._selectedQuestRevision);
                JournalQuestEntry requestedQuest;
                // The counter is recorded before the lookup, so a failed lookup is not retried
                // until ShowQuest bumps it again. The return ends Store, but this is its last
                // section.
                if (!this._quests.TryGetValue(this._requestedQuest, out requestedQuest))
                {
                    // Thrown and caught here so that the logger receives an exception with a stack
                    // trace and nothing propagates to the caller.
                    try
                    {
                        throw new Exception("Requesting nonexistent quest: " + this._requestedQuest);
                    }
                    catch (Exception e)
                    {
                        Logger.LogCriticalException("Requesting nonexistent quest.", e);
                    }
                    
                    return;
                }

                List<JournalDialogueLine> lines = null;
                string currentSpeaker = "";
                int blobCount = 0;
                Blob countBlob = blob.FetchBlob("requestedQuest");
                for (var i = 0; i < requestedQuest.QuestLines.Count; i++)
                {
                    Pair<string, int> node = requestedQuest.QuestLines[i];
                    string speaker = node.A;
                    if (speaker != currentSpeaker)
                    {
                        lines = null;
                        // Only speakers starting with "dornenor." are looked up; other speakers
                        // leave lines null and their lines are skipped.
                        if (speaker.StartsWith("dornenor.") && !this._dialogueByVillagers.TryGetValue(speaker, out lines))
                        {
                            try
                            {
                                throw new Exception("Requesting nonexistent speaker: " + speaker);
                            }
                            catch (Exception e)
                            {
                                Logger.LogCriticalException("Requesting nonexistent speaker.", e);
                            }
                        }

                        currentSpeaker = speaker;
                    }

                    if (lines != null)
                    {
                        int index = node.B;
                        // Out-of-range ids are logged and skipped without leaving a gap, because
                        // blobCount only grows when a line is written.
                        if (index < 0 || index >= lines.Count)
                        {
                            try
                            {
                                throw new Exception("Requesting nonexistent quest line: " + index + " on speaker " + speaker + " on quest: " + this._requestedQuest + " count: " + blobCount + " i:" + i);
                            }
                            catch (Exception e)
                            {
                                Logger.LogCriticalException("Requesting nonexistent quest line.", e);
                            }
                        }
                        else
                        {
                            lines[index].Store(countBlob.FetchBlob(IntegerStrings.ToString(blobCount)));
                            blobCount++;
                        }
                    }
                }

                countBlob.SetString("code", requestedQuest.QuestCode);
                // The list count is set to the number of lines actually written, which can be
                // fewer than the quest's references.
                countBlob.SetBlobListCount(blobCount);

                VillagerDefinition villagerDefinition;
                // The giver's polaroid is added only when the giver code names a known villager.
                if (ServerContext.VillagerDefinitionDatabase.TryGet(requestedQuest.QuestGiverCode, out villagerDefinition))
                    countBlob.SetString("polaroid", villagerDefinition.Polaroid);
            }
        }
    }
}
