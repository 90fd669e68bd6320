/*
 * Mirrors the journal on the client by reading the blob that the server journal's Store writes.
 * Each of the three sections, story quests, dailies and the requested quest's lines, is reloaded
 * only when its revision differs from the one last seen. The revisions start at -1, so the first
 * blob that carries them is read. When the number of quests or dailies grows, the class queues a
 * tab switch, which GetNextTab hands out once.
 */
using System.Collections.Generic;
using Plukit.Base;

namespace Dornenor.Journal
{
    public class PlayerJournalClient
    {
        public List<JournalQuestEntry> OrderedQuests { get; private set; }
        public List<JournalDialogueLine> ViewedQuestLines { get; private set; }
        public string ViewedQuestPolaroid { get; private set; }
        public List<DailyJournalQuestEntry> Dailies { get; private set; }
        public int StoreRevision { get; private set; }
        public int SelectedQuestRevision { get; private set; }
        public int DailyRevision { get; private set; }
        /// <summary>
        /// Pending tab switch; a later SetNextTab call overwrites an earlier one until GetNextTab
        /// consumes it.
        /// </summary>
        private string _toggleToNextTab;
        private bool _toggleToNext;

        public PlayerJournalClient()
        {
            this.StoreRevision = -1;
            this.SelectedQuestRevision = -1;
            this.DailyRevision = -1;
            this.OrderedQuests = new List<JournalQuestEntry>();
            this.ViewedQuestLines = new List<JournalDialogueLine>();
            this.Dailies = new List<DailyJournalQuestEntry>();
        }

        public void Restore(Blob blob)
        {
            if (blob.GetLong("revision", -1L) != this.StoreRevision)
            {
                this.StoreRevision = (int)blob.GetLong("revision");
                var orderedQuestsBlob = blob.FetchBlob("orderedQuests");
                // Having more quests in the blob than are held here switches the tab to quests.
                if (orderedQuestsBlob.GetLong("count", 0L) > OrderedQuests.Count) SetNextTab("quests");
                for (var i = 0; i < orderedQuestsBlob.GetLong("count", 0L); i++)
                {
                    // Existing entries are restored in place, which for JournalQuestEntry only
                    // appends references past those already held; new indices get fresh entries.
                    if (i < this.OrderedQuests.Count)
                    {
                        this.OrderedQuests[i].Restore(orderedQuestsBlob.FetchBlob(IntegerStrings.ToString(i)));
                    }
                    else
                    {
                        var entry = new JournalQuestEntry();
                        entry.Restore(orderedQuestsBlob.FetchBlob(IntegerStrings.ToString(i)));
                        this.OrderedQuests.Add(entry);
                    }
                }
            }

            if (blob.GetLong("dailyRevision", -1L) != this.DailyRevision)
            {
                this.DailyRevision = (int)blob.GetLong("dailyRevision");
                var entries = blob.FetchBlob("dailies").KeyValueIteratable;
                // Dailies are rebuilt from scratch, so, unlike quests, dailies removed on the
                // server disappear here too. If both sections grew in one call, the dailies tab
                // wins because it is set last.
                if (Dailies.Count < entries.Count) SetNextTab("dailies");
                this.Dailies.Clear();
                foreach (var pair in entries)
                {
                    var entry = new DailyJournalQuestEntry();
                    entry.Restore(pair.Value.Blob());
                    this.Dailies.Add(entry);
                }
            }

            if (blob.GetLong("questRevision", -1L) != this.SelectedQuestRevision)
            {
                this.SelectedQuestRevision = (int)blob.GetLong("questRevision");
                this.ViewedQuestLines.Clear();
                var requestedQuestBlob = blob.FetchBlob("requestedQuest");
                for (var i = 0; i < requestedQuestBlob.GetLong("count", 0L); i++)
                {
                    var line = new JournalDialogueLine("", "");
                    line.Restore(requestedQuestBlob.FetchBlob(IntegerStrings.ToString(i)));
                    this.ViewedQuestLines.Add(line);
                }

                JournalQuestDefinition definition;
                // The polaroid from the quest's definition takes precedence. The polaroid sent by
                // the server, taken from the giver's villager definition, is the fallback, and a
                // missing value becomes empty.
                if (GameContext.JournalQuestDatabase.TryGetQuestDefinition(requestedQuestBlob.GetString("code", ""),
                        out definition) && !definition.Polaroid.IsNullOrEmpty())
                {
                    this.ViewedQuestPolaroid = definition.Polaroid;
                }
                else
                {
                    this.ViewedQuestPolaroid = requestedQuestBlob.GetString("polaroid", "");
                }
            }
        }

        /// <summary>
        /// Returns true once per queued switch and clears the flag, so each switch is acted on only
        /// once.
        /// </summary>
        public bool GetNextTab(out string tabName)
        {
            if (!this._toggleToNext)
            {
                tabName = "";
                return false;
            }

            tabName = this._toggleToNextTab;
            this._toggleToNext = false;

            return true;
        }

        public void SetNextTab(string tab)
        {
            this._toggleToNext = true;
            this._toggleToNextTab = tab;
        }
    }
}
