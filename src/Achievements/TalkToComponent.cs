/*
 * Completes an achievement when a "talkTo" progress event names the configured NPC. Store and
 * Restore persist the completed flag and the NPC, and the restored NPC replaces the config value.
 * Display data is only the translation string.
 */
using System;
using Plukit.Base;
using Dornenor.Logic;
namespace Dornenor.Achievements
{
    public sealed class TalkToComponent : IAchievementComponent
    {
        /// <summary>
        /// Not readonly because Restore overwrites it with the saved value.
        /// </summary>
        private string _npc;
        private readonly string _translationString;
        private bool _completed;

        public TalkToComponent(Blob config, bool validate)
        {
            this._npc = config.GetString("npc");
            this._translationString = config.GetString("translationString");
        }

        public bool Completed()
        {
            return this._completed;
        }

        public string Kind()
        {
            return "talkTo";
        }

        public bool MatchAndRegisterProgress(Entity avatar, Blob progress)
        {
            if (this._completed)
            {
                return false;
            }

            if (!progress.GetString("type").Equals("talkTo"))
            {
                return false;
            }

            // string.Equals here is an ordinal, case-sensitive comparison.
            if (progress.GetString("npc").Equals(this._npc))
            {
                this._completed = true;
            }

            // Returns true for every talkTo event while incomplete, including ones naming a
            // different NPC.
            return true;
        }

        public void Store(Blob blob)
        {
            Blob state = blob.FetchBlob(this.Kind());
            state.SetBool("completed", this._completed);
            state.SetString("npc", this._npc);
        }

        public void Restore(Blob blob)
        {
            this._completed = blob.GetBool("completed");
            this._npc = blob.GetString("npc");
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

        /// <summary>
        /// Has an empty body.
        /// </summary>
        public void CheckAchievement()
        {
        }
    }
}
