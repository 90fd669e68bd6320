/*
 * Turns the "plantOptions" list of a config blob into a weighted pool. In each option, Key is the
 * set of plant categories from "plantCategories" and Value is the set from "excludeCategories".
 * Each option is weighted by its "chance".
 */
using System.Collections.Generic;
using System.Linq;
using Plukit.Base;

namespace Dornenor.Items.ItemComponents
{
    public class MixedSeedsComponent
    {
        public WeightedPool<KeyValuePair<HashSet<string>, HashSet<string>>> PlantPools { get; private set; }

        public MixedSeedsComponent(Blob config)
        {
            // Each list entry is read as a sub-blob, and its two category lists become HashSets,
            // so repeated category codes collapse to one. The "chance" double is cast to float for
            // the weight.
            this.PlantPools = new WeightedPool<KeyValuePair<HashSet<string>, HashSet<string>>>(config.FetchList("plantOptions").Select<BlobEntry, KeyValuePair<KeyValuePair<HashSet<string>, HashSet<string>>, float>>(entry =>
            {
                Blob blob = entry.Blob();
                return new KeyValuePair<KeyValuePair<HashSet<string>, HashSet<string>>, float>(new KeyValuePair<HashSet<string>, HashSet<string>>(new HashSet<string>(blob.FetchList("plantCategories").Select<BlobEntry, string>(x => x.GetString())), new HashSet<string>(blob.FetchList("excludeCategories").Select<BlobEntry, string>(x => x.GetString()))), (float)blob.GetDouble("chance"));
            }));
        }
    }
}
