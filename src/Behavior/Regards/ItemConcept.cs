/*
 * Represents a concept tied to one item, spawned from the "item" sub-blob and written back under
 * that key. Construction throws when spawning yields Item.NullItem. Same matches only another
 * ItemConcept, and RelatesTo checks the given item with Item.Same.
 */
using System;
using Plukit.Base;
using Dornenor.Core;
using Dornenor.Items;

namespace Dornenor.Behavior.Regards
{
    public class ItemConcept : Concept
    {
        public Item Item { get; private set; }
        public static string KindCode = "dornenor.concepts.Item";
        public ItemConcept(Blob blob)
        {
            Item = GameContext.ItemDatabase.SpawnItem(blob.FetchBlob("item"), null);
            if (Item == Item.NullItem) throw new Exception("Item Concept is not an Item");
        }

        public string Kind()
        {
            return KindCode;
        }

        public void Store(Blob blob)
        {
            Item.StorePersistenceData(blob.FetchBlob("item"));
        }

        public bool Same(Concept concept)
        {
            var asItem = concept as ItemConcept;
            if (asItem == null) return false;
            return asItem.Item.Same(Item);
        }

        public bool RelatesTo(Item item)
        {
            return Item.Same(item);
        }
    }
}
