/*
 * Holds fishing settings read once from a config blob: effects and sound groups for casting,
 * reeling and catching, an indicator, a wait range in seconds, success translation strings, a
 * speed and an optional fish pool override.
 */
using System.Linq;
using Plukit.Base;
using System.Collections.Generic;

namespace Dornenor.Gatherables
{
    public sealed class FishingComponent
    {
        public string CastEffect { get; private set; }
        public string CastSoundGroup { get; private set; }
        public string ReelEffect { get; private set; }
        public string ReelSoundGroup { get; private set; }
        public string CatchEffect { get; private set; }
        public string CatchSoundGroup { get; private set; }
        public string Indicator { get; private set; }
        public int MinWaitSeconds { get; private set; }
        public int MaxWaitSeconds { get; private set; }
        public List<string> SuccessTranslations { get; private set; }
        public float FishingSpeed { get; private set; }
        public string FishPoolOverride { get; private set; }

        /// <summary>
        /// Missing strings become empty, the wait range defaults to 1 to 10 seconds and the speed
        /// to 1. "successTranslations" is copied into a new list of strings, and the long and
        /// double values are narrowed by plain casts.
        /// </summary>
        public FishingComponent(Blob config)
        {
            CastEffect = config.GetString("castEffect", "");
            CastSoundGroup = config.GetString("castSoundGroup", "");
            ReelEffect = config.GetString("reelEffect", "");
            ReelSoundGroup = config.GetString("reelSoundGroup", "");
            CatchEffect = config.GetString("catchEffect", "");
            CatchSoundGroup = config.GetString("catchSoundGroup", "");
            Indicator = config.GetString("indicator", "");
            MinWaitSeconds = (int)config.GetLong("minWaitSeconds", 1);
            MaxWaitSeconds = (int)config.GetLong("maxWaitSeconds", 10);
            SuccessTranslations =
                new List<string>(config.FetchList("successTranslations").Select(x => x.GetString()));
            FishingSpeed = (float)config.GetDouble("fishingSpeed", 1d);
            FishPoolOverride = config.GetString("fishPoolOverride", "");
        }

    }
}
