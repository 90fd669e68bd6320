/*
 * Tracks which collectable items an entity has gathered and whether each has been counted toward
 * points, and keeps the list in the entity's "collections" blob. AddToCollection appends new
 * entries as unregistered, and RegisterCollectablesAndCalculatePoints later marks them registered
 * and sums their points once. Store writes each entry under "items/0" to "items/n-1", together
 * with "count" and "version". RestoreFrom merges an incoming blob and then reads it through
 * Restore when the version matches, or through RestoreV1 when it does not.
 */
using System;
using System.Collections.Generic;
using Plukit.Base;
using Dornenor.Items;
using Dornenor.Items.ItemComponents;

namespace Dornenor.Logic {
    public sealed class EntityCollections {
        private readonly Blob _blob;
        /// <summary>
        /// Kept in insertion order; entry i is stored under key i inside "items".
        /// </summary>
        private readonly List<CollectionEntry> _collected;
        private readonly Entity _entity;
        /// <summary>
        /// Set from the stored count on restore; Restore resets it to the list size after pruning
        /// null items.
        /// </summary>
        private int _collectedCount;
        private const int Version = 2;

        /// <summary>
        /// One collected item, plus whether its points have been counted yet.
        /// </summary>
        private class CollectionEntry {
            public Item Item { get; private set; }
            public bool Registered { get; private set; }
            
            public CollectionEntry(Item item, bool registered) {
                Item = item;
                Registered = registered;
            }

            public void Store(Blob blob) {
                Item.Store(blob.FetchBlob("item"));
                blob.SetBool("registered", Registered);
            }

            /// <summary>
            /// The current Item is passed to SpawnItem as a spare. A restored item without a
            /// CollectableComponent is logged and replaced with NullItem, and wasNull tells the
            /// caller to prune the entry.
            /// </summary>
            public void Restore(Blob blob, out bool wasNull) {
                Item = GameContext.ItemDatabase.SpawnItem(blob.FetchBlob("item"), Item);
                if (Item != Item.NullItem && !Item.GetComponents().Contains<CollectableComponent>()) {
                    Plukit.Base.Logger.WriteLine("Failed to find \"collectable\" Component for the item: " + Item.GetItemCode() + ". Removing from collectable list.");
                    Item = Item.NullItem;
                }
                wasNull = Item == Item.NullItem;
                Registered = blob.GetBool("registered");
            }

            public void Register() {
                Registered = true;
            }
        }
        
        public EntityCollections(Entity entity) {
            _entity = entity;
            _blob = _entity.Blob.FetchBlob("collections");
            _collected = new List<CollectionEntry>();
        }
        
        /// <summary>
        /// Null and non-collectable items never count as collected; otherwise a linear scan
        /// compares entries with Same.
        /// </summary>
        public bool ItemCollected(Item item) {
            if(item == Item.NullItem || item.GetComponents().GetOrDefault<CollectableComponent>() == null) return false;
            
            for (int i = 0; i < _collected.Count; i++) {
                if (_collected[i].Item.Same(item)) return true;
            }
            return false;
        }

        /// <summary>
        /// A collectable item is returned even when it was already collected, but no second entry
        /// is added; a non-collectable item gives NullItem.
        /// </summary>
        public Item AddToCollection(Item item) {
            if(item == Item.NullItem || item.GetComponents().GetOrDefault<CollectableComponent>() == null) return Item.NullItem;

            if (!ItemCollected(item)) {
                _collected.Add(new CollectionEntry(item, false));
                _collectedCount++;
            }

            return item;
        }

        public void Store() {
            var itemsBlob = _blob.FetchBlob("items");
            // Reads -1 when nothing has been stored yet, so the trimming loop below deletes
            // nothing on the first store.
            var oldCount = (int)_blob.GetLong("count", -1);
            
            // Deletes keys left from a longer earlier list; for example, a stored count of 5 with
            // 3 entries now deletes "4" and "3".
            while (oldCount > _collected.Count) {
                oldCount--;
                itemsBlob.Delete(IntegerStrings.ToString(oldCount));
            }
            for(int i = 0; i < _collected.Count; i++) {
                Blob itemBlob = itemsBlob.FetchBlob(IntegerStrings.ToString(i));
                _collected[i].Store(itemBlob);
            }
            _blob.SetLong("count", _collected.Count);
            _blob.SetLong("version", Version);
        }

        public void Restore() {
            _collectedCount = (int)_blob.GetLong("count", 0);
            var itemsBlob = _blob.FetchBlob("items");

            while (_collectedCount < _collected.Count) _collected.RemoveAt(_collected.Count - 1);
            while (_collectedCount > _collected.Count) _collected.Add(new CollectionEntry(null, false));
            
            var removedNulls = false;
            for(int i = 0; i < _collectedCount; i++) {
                bool wasNull;
                _collected[i].Restore(itemsBlob.GetBlob(IntegerStrings.ToString(i)), out wasNull);
                if (wasNull) removedNulls = true;
            }

            // Pruning waits until after the loop so list indexes stay aligned with stored keys
            // while reading.
            if (removedNulls) {
                _collected.RemoveAll(x => x.Item == Item.NullItem);
                _collectedCount = _collected.Count;
            }
        }

        /// <summary>
        /// Reads the older layout, in which each key holds only an item. Every restored item starts
        /// unregistered, and NullItem results are skipped.
        /// </summary>
        public void RestoreV1() {
            _collectedCount = (int)_blob.GetLong("count", 0);
            var itemsBlob = _blob.FetchBlob("items");

            for(int i = 0; i < _collectedCount; i++) {
                Item item = GameContext.ItemDatabase.SpawnItem(itemsBlob.GetBlob(IntegerStrings.ToString(i)), null);
                if(item == Item.NullItem) continue;
                _collected.Add(new CollectionEntry(item, false));
            }
        }

        public void RestoreFrom(Blob blob) {
            // Incoming data is merged into the entity's blob before the version is read from it.
            _blob.MergeFrom(blob, false);
            var version = _blob.GetLong("version", 0);

            if (version == Version) {
                Restore();
            } else {
                RestoreV1();
            }
        }

        /// <summary>
        /// Each unregistered entry is counted and marked registered, so a second call returns zero
        /// for those entries. For example, two new entries worth 5 and 3 points give
        /// unregisteredCount 2 and pointValue 8.
        /// </summary>
        public void RegisterCollectablesAndCalculatePoints(out int unregisteredCount, out int pointValue) {
            unregisteredCount = 0;
            pointValue = 0;
            
            foreach (var entry in _collected) {
                if (entry.Registered) continue;
                
                unregisteredCount++;
                entry.Register();
                CollectableComponent componentCollectable = entry.Item.GetComponents().GetOrDefault<CollectableComponent>();
                if (componentCollectable != null) {
                    pointValue += componentCollectable.Points();
                } else {
                    // A missing component adds no points, and it throws only when a debugger is
                    // attached.
                    if (System.Diagnostics.Debugger.IsAttached) throw new Exception("Failed to find \"collectable\" Component for the item: " + entry.Item.GetItemCode());
                }
            }
        }

        /// <summary>
        /// Clears memory only; the blob keeps its old entries until the next Store trims them.
        /// </summary>
        public void Clear() {
            _collected.Clear();
            _collectedCount = 0;
        }
    }
}
