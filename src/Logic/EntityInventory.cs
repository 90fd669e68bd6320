/*
 * Holds one entity's item slots, the active hotbar selection, a bare-hands fallback item, a render
 * override item, a money balance and the worn clothing outfit, and writes all of them into the
 * entity's "inventory" blob. Slot contents live in EntityInventoryItems; this class adds
 * searching, merging, consuming and equipping on top of it, and marks it as needing storage after
 * editing slots directly. Update reloads everything from the blob whenever
 * GameContext.ReloadRevision changes, then ticks the active item and recounts empty slots into a
 * cache that NumberOfNullSlots reads. Player input goes through ControlItem to a dock site, a
 * villager that accepts gifts, or the active item. Additions and purchases are also registered
 * with the entity's collections, its achievements and the village unlock database.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Plukit.Base;
using Dornenor.Behavior.Unlocks;
using Dornenor.Collections;
using Dornenor.Core;
using Dornenor.Items;
using Dornenor.Items.ItemComponents;
using Dornenor.Notifications;
using Dornenor.Player;
using Dornenor.TileStates.Docks;
using Constants = Dornenor.Core.Constants;

namespace Dornenor.Logic
{
    public sealed class EntityInventory : IEntityInventoryItems
    {
        /// <summary>
        /// Slot storage; most methods here index its Slots array directly and call NeedsStorage
        /// afterwards so the change gets persisted.
        /// </summary>
        private readonly EntityInventoryItems _items = new EntityInventoryItems();
        /// <summary>
        /// Sub-blob of the entity's own blob, so Store writes straight into the entity's saved
        /// state and Restore reads back from it.
        /// </summary>
        private readonly Blob _blob;
        private readonly Entity _entity;
        private readonly CharacterOutfit _outfit = new CharacterOutfit();
        /// <summary>
        /// Cached count of empty slots, recomputed by CalculateNullSlots from Update, ConsumeItem,
        /// RemoveItem(int) and SwapOrCombineItems.
        /// </summary>
        private int _nullSlots;
        /// <summary>
        /// Active slot, kept within the hotbar range by the selection methods.
        /// </summary>
        private int _index;
        /// <summary>
        /// Reload revision seen by the last Restore; it starts at 0, so Update calls Restore as
        /// soon as GameContext.ReloadRevision differs from that.
        /// </summary>
        private int _inventoryRevision;
        private int _startingCurrency = Constants.DefaultStartingMoney;
        /// <summary>
        /// Fallback item that handles input when the equipped item has no alt action; IsHandsItem
        /// compares against it by reference.
        /// </summary>
        private Item _handsItem;
        private Item _activeRenderOverride;
        /// <summary>
        /// Active index from before the last selection change, so SwapIndex can toggle back to it.
        /// </summary>
        private int _swapIndex;
        private int _currency;

        public int CommandId { get { return _items.CommandId; } }
        public Timestep ItemDroppedTimestamp { get; private set; }

        public void ResetItemDroppedTimestamp()
        {
            ItemDroppedTimestamp = Timestep.Null;
        }

        public EntityInventory(Entity entity)
        {
            _entity = entity;
            // The constructor does not call Restore; loading happens later through Update or
            // RestoreFrom.
            _blob = _entity.Blob.FetchBlob("inventory");
            _index = 0;
            _swapIndex = 0;
            // A temporary blob carries only the kind of the hands item, and it is deallocated once
            // SpawnItem has built the item.
            var handsBlob = BlobAllocator.Blob(true);
            handsBlob.SetString("kind", "dornenor.item.Hands");
            _handsItem = GameContext.ItemDatabase.SpawnItem(handsBlob, null);
            Blob.Deallocate(ref handsBlob);
            _activeRenderOverride = Item.NullItem;
            ItemDroppedTimestamp = Timestep.Null;
        }

        public void Update(Timestep step, EntityUniverseFacade facade)
        {
            // A changed reload revision means item definitions were reloaded, so every item is
            // rebuilt from the stored blob before it is used.
            if (GameContext.ReloadRevision != _inventoryRevision)
            {
                Restore();
            }

            // Only the active hotbar item gets a tick; other slots are not updated here.
            var index = _index.Wrap(0, Constants.InventoryHotbarSize);

            GetItemStack(index).Item.Update(_entity, step, facade);

            CalculateNullSlots();
        }

        /// <summary>
        /// Counts every slot, not only the hotbar.
        /// </summary>
        private void CalculateNullSlots()
        {
            _nullSlots = 0;
            for (var i = 0; i < _items.Slots.Length; i++)
            {
                if (GetItemStack(i).IsNull())
                {
                    _nullSlots++;
                }
            }
        }

        /// <summary>
        /// Fills existing stacks of the same item first, in slot order, and puts any remainder into
        /// the first empty slot seen, even when that slot comes before them. Returns the part that
        /// did not fit, and sets invIndex to the last slot written, or -1. Example with a limit of
        /// 10: giving 7 when slot 0 is empty and slot 2 holds 8 tops slot 2 up to 10 (count 5),
        /// then slot 0 gets 5, invIndex is 0 and the result has count 0.
        /// </summary>
        public ItemStack GiveItem(ItemStack stack, bool achievementValid, out int invIndex)
        {
            invIndex = -1;
            if (stack.IsNull())
            {
                return stack;
            }

            var count = stack.Count;
            var firstEmpty = -1;
            for (var i = 0; i < _items.Slots.Length; i++)
            {
                // Only the first empty slot is remembered; later empty slots fall through without
                // any effect.
                if (GetItemStack(i).IsNull())
                {
                    if (firstEmpty == -1)
                    {
                        firstEmpty = i;
                        continue;
                    }
                }
                else if (GetItemStack(i).Item.Same(stack.Item))
                {
                    // Full stacks are skipped, so the merge goes on into later stacks of the same
                    // item.
                    if (GetItemStack(i).Count >= stack.Item.Configuration.StackSizeLimit)
                    {
                        continue;
                    }
                    // delta is the room left in this stack, capped at what is still left to give.
                    var delta = stack.Item.Configuration.StackSizeLimit - GetItemStack(i).Count;
                    if (delta > count)
                    {
                        delta = count;
                    }
                    _items.Slots[i].Count += delta;
                    _items.NeedsStorage();
                    count -= delta;
                    _entity.Collections.AddToCollection(stack.Item);
                    if (achievementValid)
                    {
                        _entity.Achievements.RegisterItemCollectionProgress(stack);
                    }
                    ServerContext.VillageDirector.Village.UnlockDatabase.RegisterNewItem(stack.Item, ShippingUnlockNotificationShow.Show);
                    invIndex = i;
                }
            }
            if (count > 0)
            {
                if (firstEmpty != -1)
                {
                    // The whole remainder goes into one slot as a single new stack.
                    _items.Slots[firstEmpty] = new ItemStack(stack.Item, count);
                    _items.NeedsStorage();
                    _entity.Collections.AddToCollection(stack.Item);
                    invIndex = firstEmpty;
                    if (achievementValid)
                    {
                        _entity.Achievements.RegisterItemCollectionProgress(stack);
                    }
                    ServerContext.VillageDirector.Village.UnlockDatabase.RegisterNewItem(stack.Item, ShippingUnlockNotificationShow.Show);
                    count = 0;
                }
            }

            // A zero count here means everything fit; callers such as AttemptPurchase drop
            // whatever is returned.
            return new ItemStack(stack.Item, count);
        }

        public ItemStack GiveItem(ItemStack stack, bool achievementValid = false)
        {
            return GiveItem(stack, achievementValid, out var _);
        }

        /// <summary>
        /// Searches all slots, not only the hotbar; returns -1 when every slot is occupied.
        /// </summary>
        public int FindFirstFreeSlot()
        {
            for (var i = 0; i < _items.Slots.Length; i++)
            {
                if (GetItemStack(i).IsNull())
                {
                    return i;
                }
            }

            return -1;
        }

        /// <summary>
        /// True when at least one slot holds something other than a quest item, meaning
        /// ForceQuestItem has a slot it can take over.
        /// </summary>
        public bool CanForceQuestItem()
        {
            for (var i = 0; i < _items.Slots.Length; i++)
            {
                if (!GetItemStack(i).Item.GetComponents().Contains<QuestItemComponent>())
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Takes the first slot whose item is not a quest item, drops its whole stack on the
        /// ground, and then puts the quest stack in its place. If every slot holds a quest item,
        /// index stays 0.
        /// </summary>
        public void ForceQuestItem(ItemStack stack, PlayerEntityLogic logic, EntityUniverseFacade facade)
        {
            var index = 0;
            for (var i = 0; i < _items.Slots.Length; i++)
            {
                if (!GetItemStack(i).Item.GetComponents().Contains<QuestItemComponent>())
                {
                    index = i;
                    break;
                }
            }

            // The old contents are dropped before the slot is overwritten so that they are not
            // lost.
            logic.DropItemFromInventoryOnGround(index, GetItemStack(index).Count, -1, facade, true);
            _items.Slots[index] = stack;
            _items.NeedsStorage();
            _entity.Collections.AddToCollection(stack.Item);
            _entity.Achievements.RegisterItemCollectionProgress(stack);
        }

        /// <summary>
        /// A same-item slot that can take the entire stack wins over the first empty slot, even
        /// when the empty slot comes earlier, because the loop keeps going past empty slots. Only
        /// when no such stack exists is the first empty slot used; slot is -1 when neither exists.
        /// </summary>
        public bool TryGetFindSlotFor(ItemStack stack, out int slot)
        {
            var firstEmpty = -1;
            for (var i = 0; i < _items.Slots.Length; i++)
            {
                if (GetItemStack(i).IsNull())
                {
                    if (firstEmpty == -1)
                    {
                        firstEmpty = i;
                        continue;
                    }
                }
                else if (GetItemStack(i).Item.Same(stack.Item))
                {
                    // A partial fit does not count here; unlike GiveItem, the whole stack has to
                    // fit into a single slot.
                    if (GetItemStack(i).Count + stack.Count > stack.Item.Configuration.StackSizeLimit)
                    {
                        continue;
                    }
                    slot = i;
                    return true;
                }
            }
            if (firstEmpty != -1)
            {
                slot = firstEmpty;
                return true;
            }

            slot = -1;
            return false;
        }

        public ItemStack DropItem(int index, int requestedQuantity, int commandId)
        {
            // valid comes from the slot store; only a valid drop counts as a discard and stamps
            // ItemDroppedTimestamp with the entity's current step.
            ItemStack dropped = _items.DropItem(index, requestedQuantity, commandId, out var valid);
            if (valid)
            {
                _entity.Achievements.RegisterItemDiscardProgress(dropped, _entity.Kind);
                ItemDroppedTimestamp = _entity.Step;
            }
            return dropped;
        }

        /// <summary>
        /// Clears each slot by setting its count to 0 rather than replacing the stack; the
        /// null-slot cache is left for the next Update to recompute.
        /// </summary>
        public void EmptyInventory()
        {
            for (var i = 0; i < _items.Slots.Length; i++)
            {
                _items.Slots[i].Count = 0;
                _items.NeedsStorage();
            }
        }

        /// <summary>
        /// Both hotbar steps remember the old index first so that SwapIndex can return to it, and
        /// they wrap at the hotbar ends.
        /// </summary>
        public void PreviousItem()
        {
            _swapIndex = _index;
            _index = (_index - 1).Wrap(0, Constants.InventoryHotbarSize);
        }

        public void NextItem()
        {
            _swapIndex = _index;
            _index = (_index + 1).Wrap(0, Constants.InventoryHotbarSize);
        }

        public int ValidItemIndex(int index)
        {
            return index.Wrap(0, Constants.InventoryHotbarSize);
        }

        /// <summary>
        /// Walks backward from index and skips empty hotbar slots, but it stops on the inventory's
        /// first free slot so that one empty slot is still reachable. If nothing qualifies, the
        /// loop ends on index - 1 wrapped, the last slot it probed; for example, index 0 ends on
        /// the last hotbar slot.
        /// </summary>
        public int PreviousItemIndex(int index)
        {
            var nextIndex = index;
            var firstFreeSlot = FindFirstFreeSlot();

            for (var i = 1; i < Constants.InventoryHotbarSize; i++)
            {
                nextIndex = (index - i).Wrap(0, Constants.InventoryHotbarSize);
                if (nextIndex == firstFreeSlot || !GetItemStack(nextIndex).IsNull())
                {
                    break;
                }
            }

            return nextIndex;
        }

        /// <summary>
        /// Mirror of PreviousItemIndex moving forward; with no match it returns index + 1 wrapped.
        /// </summary>
        public int NextItemIndex(int index)
        {
            var nextIndex = index;
            var firstFreeSlot = FindFirstFreeSlot();

            for (var i = 1; i < Constants.InventoryHotbarSize; i++)
            {
                nextIndex = (index + i).Wrap(0, Constants.InventoryHotbarSize);
                if (nextIndex == firstFreeSlot || !GetItemStack(nextIndex).IsNull())
                {
                    break;
                }
            }

            return nextIndex;
        }

        private void ActivateInteractedChunkWorkaround(ControlState main, ControlState alt)
        {
            // On a fresh click of either button while looking at a tile, the chunk activity
            // database is told about that tile.
            if ((main.DownClick || alt.DownClick) && _entity.PlayerEntityLogic.LookingAtTile(out var tile, out _))
            {
                ServerContext.ChunkActivityDatabase.NotifyCursorWorkaround(tile);
            }
        }

        /// <summary>
        /// Order matters. The hands item gets the input first when the equipped item has no alt
        /// action. A locked conversation then stops everything else. After that, a nearby free dock
        /// site, or failing that a docked item site, takes the input. Only with no site does a
        /// villager that accepts gifts, or else the active item, receive it.
        /// </summary>
        public void ControlItem(EntityUniverseFacade facade, ControlState main, ControlState alt)
        {
            ActivateInteractedChunkWorkaround(main, alt);

            if (!EquipedItemHasAltAction())
            {
                _handsItem.Control(_entity, facade, main, alt);
            }

            if (_entity.PlayerEntityLogic.LockedInConversation)
            {
                return;
            }

            // The out value is cleared explicitly on failure so that the docked-site lookup below
            // runs only when no free site was found.
            if (!_entity.PlayerEntityLogic.TryGetNearestFreeSite(facade, out var nearbySite))
            {
                nearbySite = null;
            }
            if (nearbySite == null)
            {
                if (!(_entity.PlayerEntityLogic.TryGetDockedItemSite(facade, out nearbySite)))
                {
                    nearbySite = null;
                }
            }

            if (nearbySite != null)
            {
                nearbySite.GetEntity().DockTileStateEntityLogic.Interact(_entity, facade, main, alt);
            }
            else
            {
                var item = GetItemStack(_index);
                // Gifting needs all three: a giftable active item, an entity under the cursor, and
                // that entity resolving in the facade; otherwise control falls through to the
                // item.
                if (item.Item.CanBeGifted() && _entity.PlayerEntityLogic.LookingAtEntity(out var id) && facade.TryGetEntity(id, out var target))
                {
                    var logic = target.VillagerEntityLogic;
                    if (logic != null && logic.AcceptsGifts())
                    {
                        logic.Interact(_entity, facade, main, alt);
                        // A villager that accepts gifts consumes the input, so the item's own
                        // Control is not called.
                        return;
                    }
                }
                item.Item.Control(_entity, facade, main, alt);
            }
        }

        public bool EquipedItemHasAltAction()
        {
            var selectedItem = GetItemStack(_index).Item;

            return selectedItem.HasAltAction();
        }

        /// <summary>
        /// Each value goes under its own key or sub-blob; Restore must read the same keys back.
        /// </summary>
        public void Store()
        {
            _blob.SetLong("index", _index);
            _items.Store(_blob);
            _handsItem.Store(_blob.FetchBlob("hands"));
            _activeRenderOverride.Store(_blob.FetchBlob("activeRenderOverride"));
            _blob.SetLong("swapIndex", _swapIndex);
            _blob.SetLong("startingCurrency", _startingCurrency);
            _blob.SetLong("currency", _currency);
            _blob.SetTimestep("dropTimestamp", ItemDroppedTimestamp);
            _outfit.Store(_blob.FetchBlob("outfit"));
        }

        public void Restore()
        {
            // Values are read back in the same shape Store wrote them: longs cast to int and items
            // rebuilt through SpawnItem.
            _index = (int)_blob.GetLong("index");
            _items.Restore(_blob);
            // The current instance is passed to SpawnItem together with the stored blob.
            _handsItem = GameContext.ItemDatabase.SpawnItem(_blob.FetchBlob("hands"), _handsItem);
            // When the override blob is missing, the override is reset to NullItem instead of
            // keeping the old value.
            if (_blob.TryGetBlob("activeRenderOverride", out var overrideBlob))
            {
                _activeRenderOverride = GameContext.ItemDatabase.SpawnItem(overrideBlob, _activeRenderOverride);
            }
            else
            {
                _activeRenderOverride = Item.NullItem;
            }
            // Recorded so that Update does not call Restore again until the next reload.
            _inventoryRevision = GameContext.ReloadRevision;
            _swapIndex = (int)_blob.GetLong("swapIndex");
            // The starting money is read first because it also serves as the default currency when
            // no currency key is stored.
            _startingCurrency = (int)_blob.GetLong("startingCurrency", Constants.DefaultStartingMoney);
            _currency = (int)_blob.GetLong("currency", _startingCurrency);
            ItemDroppedTimestamp = _blob.GetTimestep("dropTimestamp", Timestep.Null);
            // Without a stored outfit the current outfit is kept unchanged.
            if (_blob.Contains("outfit"))
            {
                _outfit.Restore(_blob.GetBlob("outfit"));
            }
        }

        /// <summary>
        /// Merges the given blob into the inventory blob and reloads from it. It then registers
        /// every held item with the unlock database without showing notifications, and does so only
        /// when a village director exists.
        /// </summary>
        public void RestoreFrom(Blob blob)
        {
            _blob.MergeFrom(blob, false);
            Restore();
            if (ServerContext.VillageDirector != null)
            {
                foreach (var stack in _items.Slots)
                {
                    if (stack.IsNull())
                    {
                        continue;
                    }
                    ServerContext.VillageDirector.Village.UnlockDatabase.RegisterNewItem(stack.Item, ShippingUnlockNotificationShow.DontShow);
                }
            }
        }

        public int ActiveItemIndex()
        {
            return _index;
        }

        /// <summary>
        /// Wraps into the hotbar range, while GetItemStack wraps over all slots; for example, -1
        /// maps to the last hotbar slot here but to the last inventory slot there.
        /// </summary>
        public ItemStack GetHotbarItem(int index)
        {
            return GetItemStack(index.Wrap(0, Constants.InventoryHotbarSize));
        }

        public ItemStack GetItemStack(int index)
        {
            return _items.GetItemStack(index.Wrap(0, _items.Slots.Length));
        }

        public Item GetHotbarItem(int index, out int count)
        {
            var stack = GetItemStack(index.Wrap(0, Constants.InventoryHotbarSize));
            count = stack.Count;
            return stack.Item;
        }

        public ItemStack ActiveItem()
        {
            return GetItemStack(ActiveItemIndex());
        }

        public void OverrideRenderItem(Item item)
        {
            _activeRenderOverride = item;
        }

        public Item RenderOverrideItem()
        {
            return _activeRenderOverride;
        }

        /// <summary>
        /// Coins always count as fitting and no slot is checked for them. Otherwise one slot that
        /// is empty, or holds the same item with room under the stack limit, is enough.
        /// </summary>
        public bool CanFitSomeOfStack(ItemStack stack)
        {
            if (stack.IsNull())
            {
                return true;
            }

            if (stack.Item is Items.Currency.Coin)
            {
                return true;
            }

            for (var i = 0; i < _items.Slots.Length; i++)
            {
                if (!GetItemStack(i).IsNull() && !GetItemStack(i).Item.Same(stack.Item))
                {
                    continue;
                }
                var freeRoom = stack.Item.Configuration.StackSizeLimit - GetItemStack(i).Count;
                if (freeRoom > 0)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Subtracts the room of each eligible slot from the stack count until it reaches 0 or
        /// below. Example with a limit of 20: for 30 items and same-item slots holding 15 and 12,
        /// the total goes 30 − 5 = 25, then 25 − 8 = 17, so the answer is false unless later slots
        /// offer 17 more.
        /// </summary>
        public bool CanFitAllOfStack(ItemStack stack)
        {
            if (stack.IsNull())
            {
                return true;
            }

            var total = stack.Count;
            for (var i = 0; i < _items.Slots.Length; i++)
            {
                if (!GetItemStack(i).IsNull() && !GetItemStack(i).Item.Same(stack.Item))
                {
                    continue;
                }
                var freeRoom = stack.Item.Configuration.StackSizeLimit - GetItemStack(i).Count;
                total -= freeRoom;
                if (total <= 0)
                {
                    return true;
                }
            }

            return false;
        }

        public int NumberOfNullSlots()
        {
            return _nullSlots;
        }

        /// <summary>
        /// Any index is wrapped into the hotbar, and the previous index is saved for SwapIndex.
        /// </summary>
        public void SetActiveIndex(int index)
        {
            _swapIndex = _index;
            _index = index.Wrap(0, Constants.InventoryHotbarSize);
        }

        /// <summary>
        /// The index is wrapped over all slots, but only hotbar indices become active; picking a
        /// non-hotbar slot or the current slot does nothing.
        /// </summary>
        public void SwapActiveIndex(int index)
        {
            index = index.Wrap(0, _items.Slots.Length);

            if (ActiveItemIndex() == index)
            {
                return;
            }

            if (index < Constants.InventoryHotbarSize)
            {
                SetActiveIndex(index);
            }
        }

        /// <summary>
        /// Goes back to the previous active slot only when it still holds something and lies in the
        /// hotbar. Because SetActiveIndex saves the current index, repeated calls toggle between
        /// the two slots.
        /// </summary>
        public void SwapIndex()
        {
            if (!GetItemStack(_swapIndex).IsNull() && _swapIndex < Constants.InventoryHotbarSize)
            {
                SetActiveIndex(_swapIndex);
            }
        }

        /// <summary>
        /// The search starts at the active slot and wraps over every slot, so a match in or after
        /// the active slot wins over earlier ones. With active index 3, for example, slots 3, 4, …
        /// are checked, then 0, 1, 2. Empty slots are never passed to func, and -1 means no match.
        /// </summary>
        public int FindItemIndexWhere(Func<Item, bool> func)
        {
            for (var i = 0; i < _items.Slots.Length; i++)
            {
                var j = (i + _index) % _items.Slots.Length;
                if (!GetItemStack(j).IsNull())
                {
                    if (func(GetItemStack(j).Item))
                    {
                        return j;
                    }
                }
            }

            return -1;
        }

        public int FindItemIndexWhereSame(Item example)
        {
            for (var i = 0; i < _items.Slots.Length; i++)
            {
                var j = (i + _index) % _items.Slots.Length;
                if (!GetItemStack(j).IsNull())
                {
                    if (GetItemStack(j).Item.Same(example))
                    {
                        return j;
                    }
                }
            }

            return -1;
        }

        /// <summary>
        /// Reference comparison, so only the instance this inventory spawned counts, not another
        /// item of the same kind.
        /// </summary>
        public bool IsHandsItem(Item item)
        {
            return ReferenceEquals(item, _handsItem);
        }

        public int CountItems(Item item)
        {
            var count = 0;
            for (var i = 0; i < _items.Slots.Length; i++)
                if (GetItemStack(i).Item.Same(item)) count += GetItemStack(i).Count;
            return count;
        }

        /// <summary>
        /// Sums counts across every stack carrying the category and returns as soon as the sum
        /// reaches count; the default of 1 asks whether any such item is held at all.
        /// </summary>
        public bool HasItemsWithCategory(string category, int count = 1)
        {
            var amount = 0;
            for (var i = 0; i < _items.Slots.Length; i++)
            {
                var itemStack = GetItemStack(i);
                if (ReferenceEquals(itemStack.Item, Item.NullItem))
                {
                    continue;
                }
                var categories = itemStack.Item.GetCategories();
                if (categories == null || !categories.Contains(category))
                {
                    continue;
                }
                amount += itemStack.Count;
                if (amount >= count)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// An item qualifies when it has every category in categories and notCategories is non-null
        /// and shares none of the item's categories.
        /// </summary>
        public bool HasItemThatFulfillsSearch(HashSet<string> categories, HashSet<string> notCategories)
        {
            for (var i = 0; i < _items.Slots.Length; i++)
            {
                var item = GetItemStack(i).Item;
                if (ReferenceEquals(item, Item.NullItem))
                {
                    continue;
                }
                var itemCategories = item.GetCategories();
                if (itemCategories == null || !categories.IsSubsetOf(itemCategories))
                {
                    continue;
                }
                if (notCategories == null || notCategories.HasIntersection(itemCategories))
                {
                    continue;
                }

                return true;
            }
            return false;
        }

        /// <summary>
        /// Checks every clothing slot index from 0 up to Constants.ClothingSlotCount, cast to the
        /// slot enum.
        /// </summary>
        public bool IsWearingClothingWithCode(string code)
        {
            for (var i = 0; i < Constants.ClothingSlotCount; i++)
                if (_outfit.GetClothingInSlot((CharacterOutfit.ClothingSlot)i).GetItemCode() == code) return true;
            return false;
        }

        public bool IsWearingClothingWithStack(ItemStack stack)
        {
            for (var i = 0; i < Constants.ClothingSlotCount; i++)
                if (_outfit.GetClothingInSlot((CharacterOutfit.ClothingSlot)i).Same(stack.Item)) return true;
            return false;
        }

        public bool HasItemWithCode(string code)
        {
            for (var i = 0; i < _items.Slots.Length; i++)
                if (GetItemStack(i).Item.GetItemCode() == code) return true;
            return false;
        }

        public int CountItemsWithCode(string code)
        {
            var count = 0;
            for (var i = 0; i < _items.Slots.Length; i++)
                if (GetItemStack(i).Item.GetItemCode() == code) count += GetItemStack(i).Count;
            return count;
        }

        /// <summary>
        /// True when the counts of the same item across all slots add up to at least item.Count,
        /// whichever slots they sit in.
        /// </summary>
        public bool HasItem(ItemStack item)
        {
            var counter = 0;
            for (var i = 0; i < _items.Slots.Length; i++)
            {
                var itemStack = GetItemStack(i);
                if (!itemStack.Item.Same(item.Item))
                {
                    continue;
                }
                counter += itemStack.Count;
                if (counter >= item.Count)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Takes from matching slots in slot order and lowers item.Count as it goes, stopping once
        /// it reaches 0. A shortfall is silently accepted, unlike in ConsumeItem.
        /// </summary>
        public void RemoveItem(ItemStack item)
        {
            for (var i = 0; i < _items.Slots.Length; i++)
            {
                var itemStack = _items.Slots[i];
                if (!itemStack.Item.Same(item.Item))
                {
                    continue;
                }

                if (item.Count > itemStack.Count)
                {
                    item.Count -= itemStack.Count;
                    _items.Slots[i].Count = 0;
                    _items.NeedsStorage();
                }
                else
                {
                    _items.Slots[i].Count -= item.Count;
                    _items.NeedsStorage();
                    item.Count = 0;
                }

                if (item.Count == 0)
                {
                    return;
                }
            }
        }

        /// <summary>
        /// Only the first slot with the code sets the item, but ConsumeItem then takes the full
        /// count from any slots holding that item, starting at the active slot, and throws if too
        /// few are held.
        /// </summary>
        public void RemoveItemWithCode(string code, int count, string removedBy)
        {
            for (var i = 0; i < _items.Slots.Length; i++)
            {
                var stack = GetItemStack(i);
                if (stack.Item.GetItemCode() != code)
                {
                    continue;
                }
                var pack = new ItemStack(stack.Item, count);
                ConsumeItem(pack, removedBy);
                return;
            }
        }

        /// <summary>
        /// Each matching stack asks for at most its own count. ConsumeItem may draw that amount
        /// from other slots holding the same item, since it starts from the active slot.
        /// </summary>
        public void RemoveItemWithCategory(string category, int count, string removedBy)
        {
            for (var i = 0; i < _items.Slots.Length; i++)
            {
                var stack = GetItemStack(i);
                if (stack.IsNull())
                {
                    continue;
                }
                var categories = stack.Item.GetCategories();
                if (categories == null || !categories.Contains(category))
                {
                    continue;
                }
                var amount = Math.Min(count, stack.Count);
                var pack = new ItemStack(stack.Item, amount);
                ConsumeItem(pack, removedBy);
                count -= amount;
                if (count <= 0)
                {
                    return;
                }
            }
        }

        /// <summary>
        /// Picks the first item that passes the same category test as HasItemThatFulfillsSearch and
        /// consumes count of it through ConsumeItem, which throws when too few are held.
        /// </summary>
        public void RemoveItemThatMeetsSearch(HashSet<string> categories, HashSet<string> notCategories, int count, string removedBy)
        {
            for (var i = 0; i < _items.Slots.Length; i++)
            {
                var stack = GetItemStack(i);
                var itemCategories = stack.Item.GetCategories();
                if (itemCategories == null || !categories.IsSubsetOf(itemCategories))
                {
                    continue;
                }
                if (notCategories == null || notCategories.HasIntersection(itemCategories))
                {
                    continue;
                }
                var pack = new ItemStack(stack.Item, count);
                ConsumeItem(pack, removedBy);
                return;
            }
        }

        public void ConsumeItem(ItemStack stack, string consumedBy = "")
        {
            ConsumeItem(stack, _index, consumedBy);
        }

        /// <summary>
        /// Takes from slots holding the same item, starting at index and wrapping. Example:
        /// consuming 5 with 3 in slot index and 4 in the next matching slot empties the first and
        /// leaves 2 in the second. Throws on a null stack, and also when fewer than the requested
        /// number are held, after the slots have already been reduced.
        /// </summary>
        public void ConsumeItem(ItemStack stack, int index, string consumedBy = "")
        {
            if (stack.IsNull())
            {
                throw new Exception("Cannot consume a null stack.");
            }
            var total = stack.Count;
            for (var i = 0; i < _items.Slots.Length; i++)
            {
                var j = (i + index) % _items.Slots.Length;
                if (GetItemStack(j).Item.Same(stack.Item))
                {
                    var amount = Math.Min(total, GetItemStack(j).Count);
                    _items.Slots[j].Count -= amount;
                    _items.NeedsStorage();
                    total -= amount;
                    if (total == 0)
                    {
                        break;
                    }
                }
            }
            // The null-slot cache is refreshed before a possible throw so that it matches the
            // slots that were already emptied.
            CalculateNullSlots();
            if (total != 0)
            {
                throw new Exception("Failed to consume enough items from inventory. Wanted to consume " + stack.Count + " of " + stack.Item.GetItemCode() + ". " + (stack.Count - total) + " items consumed. found: " + CountItems(stack.Item));
            }
            // The discard is registered only after the full amount was taken.
            _entity.Achievements.RegisterItemDiscardProgress(stack, consumedBy);
        }

        /// <summary>
        /// Clears whatever the wrapped slot held and reports it as discarded with an empty reason.
        /// </summary>
        public void RemoveItem(int index)
        {
            var was = GetItemStack(index.Wrap(0, _items.Slots.Length));
            _items.Slots[index.Wrap(0, _items.Slots.Length)].Count = 0;
            _items.NeedsStorage();
            CalculateNullSlots();
            _entity.Achievements.RegisterItemDiscardProgress(was, "");
        }

        public int SlotCount()
        {
            return _items.Slots.Length;
        }

        /// <summary>
        /// Merges into the target only when the target holds the same item and the sum stays within
        /// the stack limit, and then returns a default stack. Otherwise the whole target is
        /// replaced, including a same-item stack that would overflow, and its previous contents are
        /// returned for the caller to put somewhere else.
        /// </summary>
        public ItemStack CombineOrReplaceItem(int index, ItemStack stack)
        {
            index = index.Wrap(0, _items.Slots.Length);

            var itemAtTarget = GetItemStack(index);
            if (itemAtTarget.Item.Same(stack.Item))
            {
                if (itemAtTarget.Count + stack.Count <= itemAtTarget.Item.Configuration.StackSizeLimit)
                {
                    _items.Slots[index].Count += stack.Count;
                    _items.NeedsStorage();
                    return default(ItemStack);
                }
            }

            return ReplaceItem(index, stack);
        }

        public void CancelCommand(int commandId)
        {
            _items.CancelCommand(commandId);
        }
        
        /// <summary>
        /// A move into the hotbar also selects the target slot.
        /// </summary>
        public void SwapOrCombineItems(int from, int to, double mult, int rightClicks, int commandId)
        {
            _items.SwapOrCombineItems(from, to, mult, rightClicks, commandId);
            if (to < Constants.InventoryHotbarSize)
            {
                SetActiveIndex(to);
            }
            CalculateNullSlots();
        }

        public void HotSwapRow(int row, int commandId)
        {
            _items.HotSwapRow(row, commandId);
        }

        public void CycleRows(int dir, int commandId)
        {
            _items.CycleRows(dir, commandId);
        }

        /// <summary>
        /// Wraps the active index into the hotbar before replacing, so a stale out-of-range index
        /// still hits a hotbar slot.
        /// </summary>
        public ItemStack ReplaceActiveItem(ItemStack stack)
        {
            var index = _index.Wrap(0, Constants.InventoryHotbarSize);

            return ReplaceItem(index, stack);
        }
        
        /// <summary>
        /// Overwrites the slot without any merging and returns the stack that was there before.
        /// Collection and achievement tracking are skipped when the entity has no collections, but
        /// the unlock database is always told.
        /// </summary>
        public ItemStack ReplaceItem(int index, ItemStack stack)
        {
            index = index.Wrap(0, _items.Slots.Length);

            var original = GetItemStack(index);
            _items.Slots[index] = stack;
            _items.NeedsStorage();
            if (_entity.Collections != null)
            {
                _entity.Collections.AddToCollection(stack.Item);
                _entity.Achievements.RegisterItemCollectionProgress(stack);
            }
            ServerContext.VillageDirector.Village.UnlockDatabase.RegisterNewItem(stack.Item, ShippingUnlockNotificationShow.Show);

            return original;
        }

        /// <summary>
        /// Reads the Slots array directly, without going through GetItemStack.
        /// </summary>
        public int CountNumberOf(Item item)
        {
            var total = 0;
            foreach (var stack in _items.Slots)
                if (stack.Item.Same(item))
                    total += stack.Count;
            return total;
        }

        public void ResetMoney()
        {
            _currency = _startingCurrency;
        }

        public void ResetMoney(int startingCurrency)
        {
            _startingCurrency = startingCurrency;
            ResetMoney();
        }

        public int GetMoney()
        {
            return _currency;
        }

        /// <summary>
        /// Creative mode can always afford anything. The difference is computed in long so the test
        /// cannot overflow; for example, with 100 held a cost of 150 gives −50, which is false. A
        /// negative value that would push the balance past int.MaxValue is also refused.
        /// </summary>
        public bool CanAfford(int value)
        {
            if (_entity.PlayerEntityLogic != null && _entity.PlayerEntityLogic.CreativeModeEnabled())
            {
                return true;
            }

            long money = _currency;
            money -= value;
            if (money < 0 || money > int.MaxValue)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Adds up stacks carrying the StarBits code and returns true as soon as the running total
        /// reaches value; it returns false when none are held.
        /// </summary>
        public bool CanAffordStarbits(int value)
        {
            if (_entity.PlayerEntityLogic != null && _entity.PlayerEntityLogic.CreativeModeEnabled())
            {
                return true;
            }

            var total = 0;
            foreach (var stack in _items.Slots)
            {
                if (stack.IsNull())
                {
                    continue;
                }

                if (stack.Item.GetItemCode() != "dornenor.item.generic.StarBits")
                {
                    continue;
                }

                total += stack.Count;

                if (total >= value)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// In creative mode this reports success without charging money or handing over the stack.
        /// Otherwise the money is deducted, the stack is merged or swapped into index, the
        /// displaced stack is given back through GiveItem, and whatever still does not fit is
        /// dropped at the entity's feet.
        /// </summary>
        public bool AttemptPurchase(ItemStack stack, int index, int cost, EntityUniverseFacade facade)
        {
            if (_entity.PlayerEntityLogic != null && _entity.PlayerEntityLogic.CreativeModeEnabled())
            {
                return true;
            }

            if (CanAfford(cost))
            {
                _currency -= cost;
                var shuffle = CombineOrReplaceItem(index, stack);
                shuffle = GiveItem(shuffle);
                var logic = _entity.PlayerEntityLogic;
                logic.DropItemOnGround(shuffle, facade);

                // The notification is built with the cost as its parameter.
                var notification = GameContext.NotificationDatabase.CreateNotificationFromCode("dornenor.notifications.receiveMoney", _entity.Step, NotificationParams.CreateFromInt(cost), false);
                logic.ShowNotification(notification);
                return true;
            }
            return false;
        }

        public void FlagItemRemovedTimestep(Timestep step)
        {
            ItemDroppedTimestamp = step;
        }

        /// <summary>
        /// In creative mode, negative adjustments are ignored unless allowNegative is set. The sum
        /// is computed in long and clamped to [0, int.MaxValue]; for example, 50 held plus −80
        /// gives −30, which becomes 0. With a debugger attached it throws instead of clamping.
        /// </summary>
        public void AdjustMoney(int money, bool allowNegative = false)
        {
            if (_entity.PlayerEntityLogic != null && _entity.PlayerEntityLogic.CreativeModeEnabled())
            {
                if(money < 0 && !allowNegative)
                    return;
            }

            long newVal = _currency;
            newVal += money;
            if (newVal < 0)
            {
                if (System.Diagnostics.Debugger.IsAttached)
                {
                    throw new Exception("Money underflowed");
                }
                _currency = 0;
            }
            else
            {
                if (newVal > int.MaxValue)
                {
                    if (System.Diagnostics.Debugger.IsAttached)
                    {
                        throw new Exception("Money overflowed");
                    }
                    _currency = int.MaxValue;
                }
                else
                {
                    _currency = (int)newVal;
                } 
            }
        }

        /// <summary>
        /// Builds a StarBits item from a blob holding only its code and consumes value of it
        /// starting at the active slot. ConsumeItem throws when too few are held, so callers are
        /// expected to check CanAffordStarbits first; creative mode consumes nothing.
        /// </summary>
        public void BuyWithStarbits(int value)
        {
            if (_entity.PlayerEntityLogic != null && _entity.PlayerEntityLogic.CreativeModeEnabled())
            {
                return;
            }

            var blob = BlobAllocator.Blob(true);
            blob.SetString("code", "dornenor.item.generic.StarBits");
            ConsumeItem(new ItemStack(GameContext.ItemDatabase.SpawnItem(blob, null), value));
            Blob.Deallocate(ref blob);
        }

        /// <summary>
        /// Replaces the outfit only when both the current and the new outfit are starter outfits.
        /// </summary>
        public void SwapStarterOutfit(CharacterOutfit outfit)
        {
            if (!GameContext.CharacterDesignDatabase.IsStarterOutfit(_outfit)) return;
            if (!GameContext.CharacterDesignDatabase.IsStarterOutfit(outfit)) return;
            _outfit.AssignFrom(outfit);
        }

        public bool EquipClothingIntoSlot(int clothingSlot, int sourceInventorySlot)
        {
            var slot = (CharacterOutfit.ClothingSlot) clothingSlot;
            return EquipClothingIntoSlot(slot, sourceInventorySlot);
        }

        public bool EquipClothingIntoSlot(CharacterOutfit.ClothingSlot slot, int sourceInventorySlot)
        {
            // An empty source slot turns the call into an unequip into that same slot and reports
            // false.
            var stack = GetItemStack(sourceInventorySlot);
            if (stack.IsNull())
            {
                UnequipClothingInSlot(slot, sourceInventorySlot);
                return false;
            }

            var cast = false;
            ClothingItem clothing = null;
            // SingularItem may throw; either a throw or a non-clothing result shows a "can't
            // equip" notification to players and reports false.
            try
            {
                clothing = stack.SingularItem() as ClothingItem;
            }
            catch (Exception)
            {
                cast = true;
            }

            if (cast || clothing == null)
            {
                if (_entity.PlayerEntityLogic != null)
                {
                    var notification = GameContext.NotificationDatabase.CreateNotificationFromCode("dornenor.notifications.wardrobe.CantEquip", _entity.Step, NotificationParams.EmptyParams, false);
                    _entity.PlayerEntityLogic.ShowNotification(notification);
                }
                return false;
            }


            var old = _outfit.GetClothingInSlot(slot);
            // Equipping the same piece that is already worn changes nothing.
            if (old.Same(stack.SingularItem()))
            {
                return false;
            }

            // The previously worn piece goes into the source slot, replacing the stack there. A
            // source stack with a count above 1 loses one item and the worn piece is given back.
            if (stack.Count > 1 && !CanFitSomeOfStack(new ItemStack(old, 1)))
            {
                return false;
            }
            old = _outfit.EquipClothingInSlot(slot, stack.SingularItem());
            if (stack.Count > 1)
            {
                _items.Slots[sourceInventorySlot.Wrap(0, _items.Slots.Length)].Count -= 1;
                _items.NeedsStorage();
                GiveItem(new ItemStack(old, 1));
            }
            else
            {
                ReplaceItem(sourceInventorySlot, new ItemStack(old, 1));
            }
            return true;
        }

        public void UnequipClothingInSlot(int clothingSlot, int targetInventorySlot)
        {
            var slot2 = (CharacterOutfit.ClothingSlot) clothingSlot;
            UnequipClothingInSlot(slot2, targetInventorySlot);
        }

        /// <summary>
        /// Only unequips into an empty target slot, so an occupied slot is never overwritten. An
        /// empty clothing slot, which yields NullItem, leaves the inventory untouched.
        /// </summary>
        public void UnequipClothingInSlot(CharacterOutfit.ClothingSlot slot, int targetInventorySlot)
        {
            if (!GetItemStack(targetInventorySlot).IsNull())
            {
                return;
            }

            var stack = _outfit.UnequipClothingInSlot(slot);
            if (ReferenceEquals(stack, Item.NullItem)) return;
            ReplaceItem(targetInventorySlot, new ItemStack(stack, 1));
        }

        public Item GetClothingInSlot(int slot)
        {
            var slot2 = (CharacterOutfit.ClothingSlot) slot;
            return GetClothingInSlot(slot2);
        }

        public Item GetClothingInSlot(CharacterOutfit.ClothingSlot slot)
        {
            return _outfit.GetClothingInSlot(slot);
        }

        public void SetInitialOutfit(CharacterOutfit initial)
        {
            _outfit.AssignFrom(initial);
        }

        /// <summary>
        /// Resets first so that nothing from the previous outfit survives, unlike SetInitialOutfit,
        /// which assigns without resetting.
        /// </summary>
        public void SetOutfit(CharacterOutfit outfit)
        {
            _outfit.Reset();
            _outfit.AssignFrom(outfit);
        }

        public CharacterOutfit GetOutfit()
        {
            return _outfit;
        }

        /// <summary>
        /// Asks every held item to invalidate its configuration, leaving empty slots alone.
        /// </summary>
        public void InvalidateItemConfigs()
        {
            foreach (var stack in _items.Slots)
            {
                if (!stack.IsNull())
                {
                    stack.Item.InvalidateConfig();
                }
            }
        }

        public void ItemStoreNeedsStorage()
        {
            _items.NeedsStorage();
        }
    }
}
