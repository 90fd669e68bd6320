/*
 * Value type pairing an item with a count, where a count of zero means an empty stack whose Item
 * reads as NullItem. The constructor and the Count setter keep that rule. The getters repair a
 * nonzero count that has no item, and Store, StorePersistenceData and Clone each handle the empty
 * stack separately.
 */
using System;
using Plukit.Base;
using Dornenor.Items;

namespace Dornenor.Logic {

    public struct ItemStack : IEquatable<ItemStack> {

        public static ItemStack Null = new ItemStack();
        private Item _item;
        private int _count;

        public ItemStack(Item item, int count) {
            if(item == null) throw new NullReferenceException();
            if(count < 0) throw new ArgumentOutOfRangeException();

            // Passing NullItem yields an empty stack whatever the count, and any zero count drops
            // the item reference.
            if (item == Item.NullItem) count = 0;
            if (count == 0) {
                _item = null;
                _count = 0;
            }
            else {
                _item = item;
                _count = count;
            }
        }
        
        public Item Item  {
            get {
                if (_count == 0) return Item.NullItem;
                // An inconsistent stack throws only under a debugger; otherwise the count is reset
                // to zero and NullItem is returned.
                if (_item == null) {
                    if (System.Diagnostics.Debugger.IsAttached) throw new InvalidOperationException("_item is null, count is :" + _count);
                    _count = 0;
                    return Item.NullItem;
                }
                return _item;
            }
        }

        public int Count {
            get {
                if (_count != 0 && _item == null) {
                    if (System.Diagnostics.Debugger.IsAttached) throw new InvalidOperationException("_item is null, count is :" + _count);
                    _count = 0;
                }
                return _count;
            }
            set {
                if (value < 0) throw new ArgumentException();
                // Setting zero empties the stack. A positive value needs an item already present,
                // so an empty stack cannot be refilled through Count.
                if (value == 0) {
                    _item = null;
                    _count = 0;
                    return;
                }
                if (_item == null || _item == Item.NullItem) throw new Exception("Cannot set ItemStack.Count to greater than zero if the item is not set.");
                _count = value;
            }
        }

        public bool IsNull(){
            return _count == 0;
        }


        /// <summary>
        /// Both entries must match.
        /// </summary>
        public bool Equals(ItemStack other) {
            // Any two empty stacks are equal; non-empty stacks need equal counts and items that
            // match through Same.
            return _count == 0 ? other._count == 0 : (_count == other._count) && _item.Same(other._item);
        }

        public void Store(Blob blob) {
            if (_count == 0) {
                // An empty stack is written as a null-kind entry with an empty code and quantity
                // 0.
                blob.SetString("kind", "dornenor.item.Null");
                blob.SetString("code", "");
            } else {
                _item.Store(blob);
            }
            blob.SetLong("quantity", _count);
        }

        public void StorePersistenceData(Blob blob) {
            if (_count == 0) {
                blob.SetString("kind", "dornenor.item.Null");
                blob.SetString("code", "");
            } else {
                _item.StorePersistenceData(blob);
            }
            blob.SetLong("quantity", (int)_count);
        }

        public Item SingularItem() {
            // Only a count of exactly one qualifies; for example, 0 or 5 throws.
            if (_count != 1) throw new Exception("Stack is not a SingularItem " + _count);
            return _item;
        }

        public ItemStack Clone(ItemStack spare) {

            ItemStack result = new ItemStack();
            result._count = _count;
            if(_count == 0)
                result._item = null;
            else {
                // The spare stack's item is passed to Item.Clone; a clone that comes back as
                // NullItem turns the result into an empty stack.
                result._item = Item.Clone(spare.Item);
                if(result._item == null) {
                    var blob = BlobAllocator.Blob(true);
                    Item.Store(blob);
                    // The source item is serialized into the message so the failing item can be
                    // identified.
                    throw new Exception("Item.Clone returned null " + Item.GetType() + " : " + blob); 
                }
                if(result._item == Item.NullItem) {
                    result._count = 0;
                    result._item = null;
                }
            }
            return result;
        }


    }
}
