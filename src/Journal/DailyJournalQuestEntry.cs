/*
 * Holds one daily quest as shown in the journal: its code, giver, optional polaroid, expiry day,
 * expired and completed flags, and its dialogue lines in the order they were added. Store and
 * Restore round-trip the raw fields through a Blob, with each line in a child blob keyed "0", "1"
 * and so on. StoreForDisplay instead writes translated text, the expiry as a season date and an
 * optional icon for the UI. Lines are only appended, and Clear drops the lines but keeps every
 * other field.
 */
using System;
using System.Collections.Generic;
using Plukit.Base;
using Dornenor.Core;
using Dornenor.Logic;
using Dornenor.Notifications;
using Dornenor.Sky;

namespace Dornenor.Journal
{
    public class DailyJournalQuestEntry
    {
        public string QuestCode { get; private set; }
        public string QuestGiver { get; private set; }
        public string Polaroid { get; private set; }
        public List<JournalDialogueLine> QuestLines { get; private set; }
        public int ExpiryDate { get; private set; }
        public bool Expired { get; private set; }
        public bool Complete { get; private set; }

        /// <summary>
        /// Used before Restore, which fills every other field; only the line list is created here.
        /// </summary>
        internal DailyJournalQuestEntry()
        {
            this.QuestLines = new List<JournalDialogueLine>();
        }

        public DailyJournalQuestEntry(string title, string giver, string polaroid, int expiry)
        {
            this.QuestCode = title;
            this.Polaroid = polaroid;
            this.QuestGiver = giver;
            this.ExpiryDate = expiry;
            this.QuestLines = new List<JournalDialogueLine>();
            this.Expired = false;
            this.Complete = false;
        }

        public void CompleteQuest()
        {
            this.Complete = true;
        }

        public void Expire()
        {
            this.Expired = true;
        }

        /// <summary>
        /// Lines are appended in call order, and each line's list index becomes its blob key in
        /// Store and StoreForDisplay.
        /// </summary>
        public void AddLine(string speaker, string tline, NotificationParams args)
        {
            var line = new JournalDialogueLine(speaker, tline, args);
            this.QuestLines.Add(line);
        }

        public void StoreForDisplay(Blob blob, DayNightCycle dayNightCycle)
        {
            blob.SetString("code", this.QuestCode);
            blob.SetString("name", ClientContext.LanguageDatabase.GetTranslationString(this.QuestCode));
            blob.SetString("giver", ClientContext.LanguageDatabase.GetTranslationString(this.QuestGiver));
            // The polaroid key is written only when the polaroid code is non-empty.
            if (!this.Polaroid.IsNullOrEmpty()) blob.SetString("polaroid", this.Polaroid);

            for (var i = 0; i < QuestLines.Count; i++)
            {
                QuestLines[i].StoreForDisplay(blob.FetchBlob(IntegerStrings.ToString(i)));
            }

            // Unlike Store, which calls SetBlobListCount, this method writes the line count as a
            // plain "count" value.
            blob.SetLong("count", this.QuestLines.Count);

            // The stored day is advanced by one before it is turned into a calendar day, which is
            // then split into a 1-based day of the season and a season index taken modulo 4. For
            // example, if the calendar day came out as 30 and a season had 28 days, the date is 30
            // % 28 + 1 = 3 and the season index is 30 / 28 % 4 = 1.
            var expiryDay = dayNightCycle.ToCalendarDay(this.ExpiryDate + 1);
            var expiryDate = expiryDay % Constants.DaysPerSeason + 1;
            var expirySeason = SeasonHelper.GetCode(SeasonHelper.FromInt(((expiryDay / Constants.DaysPerSeason) % 4)));

            // The date and the season are each looked up as translation strings, then substituted
            // as the two arguments of the localized expiry format.
            var expiryTitle = ClientContext.LanguageDatabase.GetTranslationString("dornenor.season.date." + IntegerStrings.ToString(expiryDate));
            var expirySeasonTitle = ClientContext.LanguageDatabase.GetTranslationString(expirySeason);
            var expiryString = String.Format(ClientContext.LanguageDatabase.GetTranslationString("dornenor.journal." +
                    "dailyQuest.Expiry"), expiryTitle, expirySeasonTitle);

            blob.SetString("expiry", expiryString);
            blob.SetBool("expired", this.Expired);
            blob.SetBool("completed", this.Complete);

            // The icon is shown for active and completed quests but left out for a quest that
            // expired without being completed.
            if ((!this.Expired || this.Complete))
            {
                JournalQuestDefinition definition;
                if (GameContext.JournalQuestDatabase.TryGetQuestDefinition(QuestCode, out definition))
                {
                    if (!definition.Icon.IsNullOrEmpty())
                    {
                        blob.SetString("icon", definition.Icon);
                    }
                }
            }
        }

        /// <summary>
        /// Writes untranslated codes so that Restore can rebuild the entry exactly; each line goes
        /// into its own child blob keyed by its index.
        /// </summary>
        public void Store(Blob blob)
        {
            blob.SetString("name", this.QuestCode);
            blob.SetString("giver", this.QuestGiver);
            blob.SetLong("expiry", this.ExpiryDate);
            blob.SetBool("expired", this.Expired);
            blob.SetBool("completed", this.Complete);
            blob.SetString("polaroid", this.Polaroid);
            blob.SetBlobListCount(this.QuestLines.Count);
            for (var i = 0; i < QuestLines.Count; i++)
            {
                QuestLines[i].Store(blob.FetchBlob(IntegerStrings.ToString(i)));
            }
        }

        /// <summary>
        /// Replaces any lines already held. A missing "completed" key reads as false, and a missing
        /// "count" reads as 0, so no lines are read.
        /// </summary>
        public void Restore(Blob blob)
        {
            this.QuestLines.Clear();
            this.QuestCode = blob.GetString("name");
            this.Polaroid = blob.GetString("polaroid");
            this.QuestGiver = blob.GetString("giver");
            this.ExpiryDate = (int)blob.GetLong("expiry");
            this.Expired = blob.GetBool("expired");
            this.Complete = blob.GetBool("completed", false);
            for (var i = 0; i < blob.GetLong("count", 0L); i++)
            {
                // The struct is filled in this local before Add, because the list stores its own
                // copy.
                var line = new JournalDialogueLine("", "");
                line.Restore(blob.FetchBlob(IntegerStrings.ToString(i)));
                QuestLines.Add(line);
            }
        }

        /// <summary>
        /// Only the dialogue lines are removed; the code, giver, expiry and flags stay.
        /// </summary>
        public void Clear()
        {
            QuestLines.Clear();
        }
    }
}
