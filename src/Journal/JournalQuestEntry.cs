/*
 * Records a story quest in the player's journal: its code, giver name, giver villager code,
 * position in creation order, completion flag and a list of line references. Each reference pairs
 * a speaker with an index into that speaker's dialogue list, which is held elsewhere, so the entry
 * does not carry the text itself. Store and Restore use a blob with one child per reference keyed
 * by its index. StoreForDisplay writes translated names for the UI.
 */
using System.Collections.Generic;
using Plukit.Base;
using Dornenor.Collections;

namespace Dornenor.Journal
{
    public class JournalQuestEntry
    {
        public string QuestCode { get; private set; }
        public string QuestGiver { get; private set; }
        public string QuestGiverCode { get; private set; }
        public List<Pair<string, int>> QuestLines { get; private set; }
        public int OrderIndex { get; private set; }
        public bool Complete { get; private set; }

        internal JournalQuestEntry()
        {
            this.QuestLines = new List<Pair<string, int>>();
        }

        public JournalQuestEntry(int index, string title, string giver, string giverCode)
        {
            this.QuestCode = title;
            this.QuestGiver = giver;
            this.QuestGiverCode = giverCode;
            this.QuestLines = new List<Pair<string, int>>();
            this.OrderIndex = index;
            this.Complete = false;
        }

        /// <summary>
        /// The pair keeps the speaker in A and the line index in B; Store and Restore both rely on
        /// that order.
        /// </summary>
        public void AddLine(int line, string speaker)
        {
            this.QuestLines.Add(new Pair<string, int>(speaker, line));
        }

        public void CompleteQuest()
        {
            this.Complete = true;
        }

        public void StoreForDisplay(Blob blob)
        {
            blob.SetString("code", this.QuestCode);
            blob.SetString("name", ClientContext.LanguageDatabase.GetTranslationString(this.QuestCode));
            blob.SetString("giver", ClientContext.LanguageDatabase.GetTranslationString(this.QuestGiver));
            blob.SetBool("completed", this.Complete);

            // Unlike the daily entry, this entry drops the icon once the quest is complete.
            if (!this.Complete)
            {
                JournalQuestDefinition definition;
                if (GameContext.JournalQuestDatabase.TryGetQuestDefinition(this.QuestCode, out definition))
                {
                    if (!definition.Icon.IsNullOrEmpty())
                    {
                        blob.SetString("icon", definition.Icon);
                    }
                }
            }
        }

        public void Store(Blob blob)
        {
            blob.SetString("name", this.QuestCode);
            blob.SetString("giver", this.QuestGiver);
            blob.SetString("giverCode", this.QuestGiverCode);
            // The order index is saved so that a restored entry keeps both its place in the list
            // and its persistence key.
            blob.SetLong("index", this.OrderIndex);
            blob.SetBool("complete", this.Complete);
            blob.SetBlobListCount(this.QuestLines.Count);
            for (var i = 0; i < this.QuestLines.Count; i++)
            {
                var lineBlob = blob.FetchBlob(IntegerStrings.ToString(i));
                lineBlob.SetLong("line", this.QuestLines[i].B);
                lineBlob.SetString("speaker", this.QuestLines[i].A);
            }
        }

        public void Restore(Blob blob)
        {
            this.OrderIndex = (int)blob.GetLong("index");
            this.QuestCode = blob.GetString("name");
            this.QuestGiver = blob.GetString("giver");
            this.QuestGiverCode = blob.GetString("giverCode");
            this.Complete = blob.GetBool("complete");
            // Starts at the number of lines already held, so restoring into an existing entry
            // keeps those lines and only appends references with higher indices; a fresh entry
            // reads them all.
            for (var i = this.QuestLines.Count; i < blob.GetLong("count", 0L); i++)
            {
                var lineBlob = blob.FetchBlob(IntegerStrings.ToString(i));
                var lineid = (int)lineBlob.GetLong("line");
                var speaker = lineBlob.GetString("speaker");
                this.QuestLines.Add(new Pair<string, int>(speaker, lineid));
            }
        }
    }
}
