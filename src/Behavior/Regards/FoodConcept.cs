/*
 * Represents a concept tied to one food item, spawned from the "food" sub-blob through the item
 * database. Construction throws unless the result is a real item carrying the "food" category.
 * Store writes the item back under the same key, and Same and RelatesTo compare by item through
 * Item.Same.
 */
using System;
using Plukit.Base;
using Dornenor.Core;
using Dornenor.Items;

namespace Dornenor.Behavior.Regards
{
    public class FoodConcept : Concept
    {
        public Item Food { get; private set; }
        public static string KindCode = "dornenor.concepts.Food";
        public FoodConcept(Blob blob)
        {
            Food = GameContext.ItemDatabase.SpawnItem(blob.FetchBlob("food"), null);
            if (Food == Item.NullItem) throw new Exception("Food Concept is not an Item");
            if (!Food.GetCategories().Contains("food")) throw new Exception("Food Concept item must have the food category!");
        }

        public string Kind()
        {
            return KindCode;
        }

        public void Store(Blob blob)
        {
            Food.StorePersistenceData(blob.FetchBlob("food"));
        }

        /// <summary>
        /// Compares against FoodConcept and ItemConcept by the food item.
        /// </summary>
        public bool Same(Concept concept)
        {
            var asFood = concept as FoodConcept;
            // An ItemConcept holding the same item also counts as the same, though
            // ItemConcept.Same accepts only ItemConcept in return.
            if (asFood != null) return asFood.Food.Same(Food);
            var asItem = concept as ItemConcept;
            if (asItem == null) return false;
            return asItem.Item.Same(Food);
        }

        public bool RelatesTo(Item item)
        {
            return item.Same(Food);
        }
    }
}
