/*
 * Completes an achievement when a "misc" progress event carries a key equal to the configured one.
 * Store writes the completed flag and key, and Restore reads both back, so the saved key replaces
 * the config key. Display data is only the translation string.
 */
using System;
using Plukit.Base;
using Dornenor.Logic;
namespace Dornenor.Achievements
{
    public sealed class MiscAchievementComponent : IAchievementComponent
    {
        /// <summary>
        /// Not readonly because Restore overwrites it with the saved value.
        /// </summary>
        private string _key;
        private readonly string _translationString;
        private bool _completed;

        public MiscAchievementComponent(Blob config, bool validate)
        {
            this._key = config.GetString("key");
            this._translationString = config.GetString("translationString");
        }

        public bool Completed()
        {
            return this._completed;
        }

        public string Kind()
        {
            return "misc";
        }

        public bool MatchAndRegisterProgress(Entity avatar, Blob progress)
        {
            if (this._completed)
            {
                return false;
            }

            // string.Equals here is an ordinal, case-sensitive comparison.
            if (!progress.GetString("type").Equals("misc"))
            {
                return false;
            }

            if (progress.GetString("key").Equals(this._key))
            {
                this._completed = true;
            }

            // True only for the event that completes it; other misc events return false.
            return this._completed;
        }

        public void Store(Blob blob)
        {
            Blob state = blob.FetchBlob(this.Kind());
            state.SetBool("completed", this._completed);
            state.SetString("key", this._key);
        }

        public void Restore(Blob blob)
        {
            this._completed = blob.GetBool("completed");
            this._key = blob.GetString("key");
        }

        public bool RevalidateCurrentProgress(Entity avatar)
        {
            return this._completed;
        }

        public void StoreProgressForDisplay(Entity avatar, Blob blob)
        {
            Blob kindBlob = blob.FetchBlob(this.Kind());
            Blob display = kindBlob.FetchBlob(IntegerStrings.ToString(0));
            display.SetString("translationString", this._translationString);
        }

        public int GetProgress()
        {
            // All-or-nothing progress: 0 or 1.
            return this._completed ? 1 : 0;
        }
    }
}
