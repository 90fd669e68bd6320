/*
 * Represents a concept defined by a set of category names, which a Regard can hold and persist in
 * a Blob. The constructor reads either a legacy list or a versioned indexed sub-blob, and Store
 * always writes the versioned form. Same matches another CategoryConcept with exactly the same
 * set, and RelatesTo tests an item's categories against the whole set.
 */
using System;
using System.Collections.Generic;
using Plukit.Base;
using Dornenor.Core;
using Dornenor.Items;

namespace Dornenor.Behavior.Regards
{
    public class CategoryConcept : Concept
    {
        public static string KindCode = "dornenor.concepts.Category";

        public CategoryConcept(Blob blob)
        {
            Categories = new HashSet<string>();
            // No "version" key means the legacy layout: "categories" is a list of strings, and an
            // empty list is rejected.
            if (!blob.Contains("version"))
            {
                foreach (var entry in blob.FetchList("categories"))
                    Categories.Add(entry.GetString());
                if (Categories.Count < 1)
                    throw new Exception("Categories concept has no categories");
            }
            else
            {
                var categories = blob.FetchBlob("categories");
                // In the versioned layout, keys "0" to count-1 hold the names; a missing count
                // reads as zero and gives an empty set.
                var len = categories.GetLong("count", 0);
                for (var i = 0; i < len; i++)
                {
                    Categories.Add(categories.GetString(Plukit.Base.IntegerStrings.ToString(i)));
                }
            }
        }

        public HashSet<string> Categories { get; private set; }

        public string Kind()
        {
            return KindCode;
        }

        public void Store(Blob blob)
        {
            var categories = blob.FetchBlob("categories");
            blob.SetLong("version", 1);
            var catLen = Categories.Count;
            categories.SetLong("count", catLen);
            var i = 0;
            // Indices follow HashSet enumeration order, e.g. {"wood","stone"} is written as count
            // 2 with keys "0" and "1".
            foreach (var x in Categories)
            {
                categories.SetString(Plukit.Base.IntegerStrings.ToString(i++), x);
            }
        }

        public bool Same(Concept concept)
        {
            var asCategory = concept as CategoryConcept;
            if (asCategory == null) return false;
            // Set equality ignores order, so {"a","b"} matches {"b","a"}.
            return asCategory.CategoriesMatch(Categories);
        }

        public bool RelatesTo(Item item)
        {

            // A tile placer item is judged by its tile configuration's categories, not its item
            // configuration.
            var title = item as TilePlacerItem;
            if (title != null)
                return title.TileConfig.HasAllCategories(Categories);
            return item.Configuration.HasAllCategories(Categories);
        }

        private bool CategoriesMatch(HashSet<string> other)
        {
            return other.SetEquals(Categories);
        }
    }
}
