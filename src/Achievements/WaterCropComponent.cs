/*
 * Counts crop-watering progress events until a configured quantity is reached. Events flagged
 * "dirt" count only when CountsDirt is set. Store and Restore persist the completed flag and the
 * count, and display data shows the count and target.
 */
using System;
using Plukit.Base;
using Dornenor.Logic;
namespace Dornenor.Achievements
{
    public sealed class WaterCropComponent : IAchievementComponent
    {
        /// <summary>
        /// Public and mutable, and read on each event, so changing it affects only later events.
        /// </summary>
        public bool CountsDirt;
        private readonly int _totalReqCount;
        private int _wateredCount;
        private bool _completed;

        public WaterCropComponent(Blob config, bool validate)
        {
            // A quantity of zero or less completes on the first counted event.
            this._totalReqCount = (int)config.GetLong("quantity");
            this.CountsDirt = config.GetBool("countsDirt", false);
            this._wateredCount = 0;
        }

        public bool Completed()
        {
            return this._completed;
        }

        public string Kind()
        {
            return "waterCrop";
        }

        public bool MatchAndRegisterProgress(Entity avatar, Blob progress)
        {
            if (this._completed)
            {
                return false;
            }

            if (!progress.GetString("type").Equals("waterCrop"))
            {
                return false;
            }

            if (!this.CountsDirt && progress.GetBool("dirt", false))
            {
                return false;
            }

            // Each event adds exactly one; no quantity field is read.
            this._wateredCount++;
            if (this._wateredCount >= this._totalReqCount)
            {
                this._completed = true;
            }

            return true;
        }

        public void Store(Blob blob)
        {
            Blob state = blob.FetchBlob(this.Kind());
            state.SetBool("completed", this._completed);
            // The count done is saved under "remainingCount", the key Restore reads.
            state.SetLong("remainingCount", this._wateredCount);
        }

        public void Restore(Blob blob)
        {
            this._completed = blob.GetBool("completed");
            this._wateredCount = (int)blob.GetLong("remainingCount");
        }

        public bool RevalidateCurrentProgress(Entity avatar)
        {
            return this._completed;
        }

        public void StoreProgressForDisplay(Entity avatar, Blob blob)
        {
            Blob kindBlob = blob.FetchBlob(this.Kind());
            Blob display = kindBlob.FetchBlob(IntegerStrings.ToString(0));
            display.SetLong("remainingCount", this._wateredCount);
            display.SetLong("totalCount", this._totalReqCount);
        }

        public int GetProgress()
        {
            // Capped at the target.
            return Math.Min(this._wateredCount, this._totalReqCount);
        }

        /// <summary>
        /// Has an empty body.
        /// </summary>
        public void CheckAchievement()
        {
        }
    }
}
