using System;
using Plukit.Base;
using Dornenor.Logic;

namespace Dornenor.LivingWorld
{
    /// <summary>
    /// One slot of a player's shipping order queue: the ordered stack and the price paid per item.
    /// A PerItemValue of 0 marks the slot empty.
    /// </summary>
    public struct OrderEntry : IEquatable<OrderEntry>
    {
        public ItemStack ItemStack;
        public int PerItemValue;

        public OrderEntry(ItemStack itemStack, int perItemValue)
        {
            ItemStack = itemStack;
            PerItemValue = perItemValue;
        }

        public bool IsNull()
        {
            return PerItemValue == 0 || ItemStack.IsNull();
        }

        /// <summary>
        /// Writes the stack (item data and "quantity") and "perItemValue" into blob; an empty slot
        /// is written as an empty stack with value 0, so it loads back empty.
        /// </summary>
        public void Store(Blob blob)
        {
            if (IsNull())
            {
                ItemStack.Null.Store(blob);
                blob.SetLong("perItemValue", 0);
                return;
            }

            ItemStack.Store(blob);
            blob.SetLong("perItemValue", PerItemValue);
        }

        /// <summary>
        /// All empty slots are equal; otherwise the stacks and the values must match.
        /// </summary>
        public bool Equals(OrderEntry other)
        {
            if (IsNull()) return other.IsNull();
            return !other.IsNull() && PerItemValue == other.PerItemValue && ItemStack.Equals(other.ItemStack);
        }

        public override bool Equals(object obj)
        {
            return obj is OrderEntry && Equals((OrderEntry)obj);
        }

        public override int GetHashCode()
        {
            return IsNull() ? 0 : PerItemValue * 397 ^ ItemStack.Count;
        }
    }
}
