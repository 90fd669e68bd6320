/*
 * Turns an apiary's config blob into read-only settings: particle and sound names, rally stage
 * thresholds, bee counts, production timing and optional helper filters. The constructor fills
 * every property once, and the private setters keep them from changing afterwards.
 * ApiaryComponentBuilder registers the "apiary" kind and builds a new ApiaryComponent from the
 * blob it is given. Missing numeric keys fall back to fixed defaults, an empty rally list is
 * padded so it always has one entry, and the two helper sets stay null unless their keys exist.
 */
using System.Collections.Generic;
using System.Linq;
using Plukit.Base;
using Dornenor.Core;

namespace Dornenor.Gatherables
{
    public class ApiaryComponent
    {
        public string BeeParticles { get; private set; }
        public string BeeBlastParticles { get; private set; }
        /// <summary>
        /// Read from the "rallyStages" list, each entry converted from double to float. The
        /// constructor guarantees at least one entry, so callers can index element 0 safely.
        /// </summary>
        public List<float> RallyStages { get; private set; }
        public int MaxBeeCount { get; private set; }
        public int BeesPerDay { get; private set; }
        public int ProduceWaitDays { get; private set; }
        public float CollectionStage { get; private set; }
        public string Sound { get; private set; }
        public string BeeBlastSound { get; private set; }
        /// <summary>
        /// Null when the config has no "excludedHelpers" key, so readers must check for null before
        /// looking a helper up.
        /// </summary>
        public HashSet<string> ExcludedHelpers { get; private set; }
        /// <summary>
        /// Null when the config has no "exclusiveHelpers" key, in the same way as ExcludedHelpers.
        /// </summary>
        public HashSet<string> ExclusiveHelpers { get; private set; }

        public ApiaryComponent(Blob config)
        {
            this.BeeParticles = config.GetString("beeEffect");
            this.BeeBlastParticles = config.GetString("beeBlastEffect");
            this.BeeBlastSound = config.GetString("beeBlastSound");
            this.Sound = config.GetString("sound");

            // Each list entry is read as a double and narrowed to float, so a config of [0.5, 2]
            // gives stages 0.5f and 2f.
            this.RallyStages = new List<float>(from entry in config.GetList("rallyStages") select (float)entry.GetDouble());

            // When the key is absent or the list is empty, a single 0 stage is added so
            // RallyStages is never empty.
            if (this.RallyStages.Count <= 0)
                this.RallyStages.Add(0f);

            // Defaults used when a key is missing: 10 bees at most, 1 bee per day, 7 days before
            // producing, and collection at stage 3. The long values are cast to int.
            this.MaxBeeCount = (int)config.GetLong("maxBeeCount", 10);
            this.BeesPerDay = (int)config.GetLong("beesPerDay", 1);
            this.ProduceWaitDays = (int)config.GetLong("produceWaitDays", 7);
            this.CollectionStage = (float)config.GetDouble("collectionStage", 3);

            // The set is built only when the key is present. Otherwise the property keeps its
            // default of null rather than an empty set.
            if (config.Contains("excludedHelpers"))
                this.ExcludedHelpers = new HashSet<string>(config.GetStringList("excludedHelpers"));

            if (config.Contains("exclusiveHelpers"))
                this.ExclusiveHelpers = new HashSet<string>(config.GetStringList("exclusiveHelpers"));
        }
    }

    /// <summary>
    /// Maps the "apiary" component kind to a fresh ApiaryComponent for each config blob.
    /// </summary>
    public class ApiaryComponentBuilder : IComponentBuilder
    {
        public string Kind()
        {
            return KindCode();
        }

        public static string KindCode()
        {
            return "apiary";
        }

        public object Instance(Blob config)
        {
            return new ApiaryComponent(config);
        }
    }
}
