/*
 * Tracks, for each player id, one claimed shipping dock and a fixed number of queued item orders,
 * persisted in a blob store under that id. Players pay for orders when they queue them, get
 * refunds when they cancel them, and can pay a fee to have them shipped early. Once a day
 * PerformDailyOrderShipping credits each dock's sales and moves queued orders into any dock whose
 * inbox is empty. In the same pass it removes boxes whose entity has vanished and refunds their
 * orders. After each change, every slot is written back to the owner's "orderQueue" blob so memory
 * and storage stay in step, and then the store is flushed. On load, stored data with a version
 * other than 3 is wiped.
 */
using Plukit.Base;
using Dornenor.Core;
using Dornenor.Items;
using Dornenor.Logic;
using Dornenor.TileStates.Docks;
using Dornenor.TileStates.Sprinkler;
using Dornenor.Player;
using Dornenor.EntityActions;
using Dornenor.Tiles;
using Dornenor.TileStates;
using Dornenor.Notifications;
using Dornenor.Storage;
using System.Collections.Generic;

namespace Dornenor.LivingWorld
{
    internal sealed class OrderShippingManager
    {
        /// <summary>
        /// Pairs a dock entity id with a fixed-size array of order slots. OrderCount counts the
        /// non-empty slots and is compared against MaxDeliveredItemsPerDay when queuing new orders.
        /// </summary>
        private class ShippingEntry
        {
            public EntityId ShippingBoxId { get; private set; }
            public OrderEntry[] OrderQueue { get; private set; }
            public int OrderCount;

            public ShippingEntry(EntityId boxId)
            {
                this.ShippingBoxId = boxId;
                // Every slot starts as an empty entry with no stack and a value of 0, so slot
                // lookups always find an entry.
                this.OrderQueue = new OrderEntry[Constants.MaxDeliveredItemsPerDay];
                for (int i = 0; i < this.OrderQueue.Length; i++)
                {
                    this.OrderQueue[i] = new OrderEntry(default(ItemStack), 0);
                }
            }

            /// <summary>
            /// Returns the index of the first empty slot, or -1 when every slot is taken; for
            /// example, with slots 0 and 1 filled it returns 2.
            /// </summary>
            public int FindFirstFreeSlot()
            {
                for (int i = 0; i < this.OrderQueue.Length; i++)
                {
                    if (this.OrderQueue[i].IsNull())
                    {
                        return i;
                    }
                }
                return -1;
            }

            public void ChangeShippingBox(EntityId newId)
            {
                this.ShippingBoxId = newId;
            }
        }

        /// <summary>
        /// The root blob holds "version", "associatedInitialShippingBox" and one child blob per
        /// owner id; each child has a "box" id and an "orderQueue" keyed by slot index.
        /// </summary>
        private readonly BlobBinding _persistenceBlob;

        private readonly Dictionary<string, ShippingEntry> _shippingBoxesByOwner;
        private readonly Item _present;
        /// <summary>
        /// Owner ids found during the daily loop are stored here, and their removal waits until the
        /// dictionary iteration ends, because changing a Dictionary inside its foreach throws.
        /// </summary>
        private readonly Queue<string> _abandonnedBoxes = new Queue<string>();

        /// <summary>
        /// A once-only flag, persisted so the unclaimed-box hint never runs again after its first
        /// call.
        /// </summary>
        private bool _associatedInitialShippingBox;

        public OrderShippingManager(Universe universe)
        {
            var persistencePath = PathFacade.GetFullPath(PathFacade.Combine(GameContext.ContentLoader.LocalContentDirectory, "orderdata.bsdb"));
            _persistenceBlob = ServerContext.BlobStorage.Fetch("orderdata", persistencePath);

            _shippingBoxesByOwner = new Dictionary<string, ShippingEntry>();
            var blob = _persistenceBlob.Get();
            var version = blob.GetLong("version", 0);
            // Only version 3 is read. The Kind check skips non-blob root entries such as the
            // version number and the flag, so each child blob is treated as one owner's entry.
            if(version == 3)
            {
                foreach(var kv in blob.KeyValueIteratable)
                {
                    if(kv.Value.Kind != BlobEntryKind.Blob)
                    {
                        continue;
                    }

                    var id = kv.Key;
                    var entry = kv.Value.Blob();
                    var box = new ShippingEntry((EntityId)entry.GetLong("box"));
                    _shippingBoxesByOwner.Add(id, box);

                    // Slot keys are the slot indices as strings; a missing key loads as an empty
                    // entry, so gaps in stored slots are allowed.
                    var orders = _persistenceBlob.Get().FetchBlob(id).FetchBlob("orderQueue");
                    for (var j = 0; j < Constants.MaxDeliveredItemsPerDay; j++)
                    {
                        Blob entryBlob;
                        if (orders.TryGetBlob(IntegerStrings.ToString(j), out entryBlob))
                        {
                            var count = (int)entryBlob.GetLong("quantity");
                            var item = GameContext.ItemDatabase.SpawnItem(entryBlob, null);
                            var itemStack = new ItemStack(item, count);
                            var value = (int)entryBlob.GetLong("perItemValue");
                            box.OrderQueue[j] = new OrderEntry(itemStack, value);
                        }
                        else
                        {
                            box.OrderQueue[j] = new OrderEntry(default(ItemStack), 0);
                        }

                        // OrderCount is not stored; it is rebuilt from the number of non-empty
                        // slots.
                        if (!box.OrderQueue[j].IsNull())
                        {
                            box.OrderCount++;
                        }
                    }
                }
            }
            else
            {
                // Any other version, including a new store whose version defaults to 0, has every
                // key deleted, gets version 3 written and is flushed, so older layouts are never
                // parsed.
                foreach(var kv in blob.KeyValueIteratable)
                {
                    blob.Delete(kv.Key);
                }
                blob.SetLong("version", 3);
                _persistenceBlob.Flush();
            }

            // This is read after the version branch, so after a wipe it comes back as false.
            _associatedInitialShippingBox = blob.GetBool("associatedInitialShippingBox", false);
            var configBlob = BlobResourceLoader.FetchBlob(GameContext.Resources, "orderShipping.config");
            // The present template is built from the resources config, and the config blob is
            // freed once the item exists.
            _present = GameContext.ItemDatabase.SpawnItem(configBlob.GetBlob("present"), null);
            Blob.Deallocate(ref configBlob);
        }

        /// <summary>
        /// Does nothing in creative mode. A player receives one clone of the present template only
        /// when they have no registered box, don't already carry the present, and have room for it.
        /// </summary>
        public void GivePlayerWithoutShippingBoxPresent(Universe universe)
        {
            if (universe.IsCreativeModeEnabled())
            {
                return;
            }

            foreach (KeyValuePair<EntityId, Entity> pair in universe.AllEntities())
            {
                var logic = pair.Value.Logic as PlayerEntityLogic;
                if (logic == null)
                {
                    continue;
                }
                var playerId = logic.Uid();
                var containsId = _shippingBoxesByOwner.ContainsKey(playerId);
                if (containsId)
                {
                    continue;
                }

                var result = logic.Inventory().FindItemIndexWhereSame(_present);
                // A result of -1 means no matching item was found, so a player who already holds a
                // present is skipped.
                if (result != -1) continue;

                if (logic.CanFitSomeOfStackInInventory(new ItemStack(_present, 1)))
                    logic.GiveItem(new ItemStack(_present.Clone(null), 1), universe, false);
            }
        }

        /// <summary>
        /// The queue is drained after the foreach, so entries are removed from the dictionary only
        /// once it is no longer being iterated.
        /// </summary>
        public void PerformDailyOrderShipping(Universe universe)
        {
            // go through boxes
            foreach (var box in _shippingBoxesByOwner)
            {
                var playerGuid = box.Key;
                var shippingBox = box.Value;
                //get Entity
                Entity entity;
                universe.TryGetEntity(shippingBox.ShippingBoxId, out entity);
                // A dock entity that no longer exists is queued for removal; RemoveShippingBox
                // later refunds all of its queued orders.
                if (entity == null)
                {
                    Logger.WriteLine("Shipping box: " + shippingBox.ShippingBoxId + " does not exist!");
                    _abandonnedBoxes.Enqueue(playerGuid);
                    continue;
                }

                var logic = entity.Logic as ShippingDockTileStateEntityLogic;
                if (logic != null)
                {
                    // Sales value is added to inbox cash first. Orders ship only into an empty
                    // inbox, so items left from an earlier delivery hold back today's orders,
                    // which stay queued.
                    int value = logic.SalesValue;
                    logic.AddInboxCash(value);

                    if (logic.InboxItemCount == 0)
                    {
                        ShipOrders(playerGuid, shippingBox, logic, universe);
                    }
                    // Sell docks are emptied whether or not orders were shipped this time.
                    logic.EmptySellDocksAndRegisterSales(universe);
                }
            }

            //remove all the empty shipping boxes
            while (_abandonnedBoxes.Count > 0)
            {
                var guid = _abandonnedBoxes.Dequeue();
                var shippingBox = _shippingBoxesByOwner[guid];
                RemoveShippingBox(guid, shippingBox.ShippingBoxId, universe);
            }

            // One flush at the end persists the slot writes made by every ShipOrders call in this
            // pass.
            _persistenceBlob.Flush();
        }

        /// <summary>
        /// Appends each non-empty slot's stack to the dock inbox at the next inbox index, then
        /// marks that slot shipped by zeroing its value; the stack stays in the array. Every slot
        /// is then rewritten to storage, and OrderCount resets to 0.
        /// </summary>
        private void ShipOrders(string owner, ShippingEntry shippingBox, ShippingDockTileStateEntityLogic boxLogic, EntityUniverseFacade universe)
        {
            var orderQueue = _persistenceBlob.Get().FetchBlob(owner).FetchBlob("orderQueue");
            Entity player;
            universe.TryGetEntityByGUID(owner, out player);
            for(var i = 0; i < Constants.MaxDeliveredItemsPerDay; i++)
            {
                var slot = shippingBox.OrderQueue[i];
                if(!slot.IsNull())
                {
                    boxLogic.InboxItems[boxLogic.InboxItemCount++] = slot.ItemStack;
                    if(player != null) player.Achievements.RegisterOrderItemProgress(slot.ItemStack);
                    // With its value at 0, the slot is treated as empty from here on and adds
                    // nothing to expedite costs or refunds.
                    shippingBox.OrderQueue[i].PerItemValue = 0;
                    shippingBox.OrderQueue[i].Store(orderQueue.FetchBlob(IntegerStrings.ToString(i)));
                }
                else
                {
                    Blob existingEntry;
                    // An empty slot is rewritten only when storage already holds an entry for it,
                    // so slots that were never used get no new key.
                    if(orderQueue.TryGetBlob(IntegerStrings.ToString(i), out existingEntry)) shippingBox.OrderQueue[i].Store(existingEntry);
                }
            }
            shippingBox.OrderCount = 0;

            // The crate-fill action is queued whenever the dock has cash or items waiting.
            if (boxLogic.InboxCash > 0 || boxLogic.InboxItemCount > 0)
            {
                boxLogic.ActionFacade.NextAction(FillShippingCrateEntityAction.KindCode());
            }

            // When no entity matches the owner id, the pending-order clear, achievement progress
            // and notifications are all skipped, but the shipment itself has already been made.
            if (player != null)
            {
                player.PlayerEntityLogic.ClearPendingOrders();
                foreach(var dock in boxLogic.GetSites())
                {
                    // Sell progress counts the items docked for sale at this moment; in the daily
                    // pass this runs before the docks are emptied.
                    if(!dock.IsEmpty()) player.Achievements.RegisterSellItemProgress(dock.DockedItem.Stack);
                }

                if (boxLogic.InboxItemCount > 0)
                {
                    var notification = GameContext.NotificationDatabase.CreateNotificationFromCode("dornenor.notifications.shipping.ItemsReceived", player.Step, NotificationParams.EmptyParams, false);
                    player.PlayerEntityLogic.ShowNotification(notification);
                }

                if (boxLogic.InboxCash > 0)
                {
                    var notification = GameContext.NotificationDatabase.CreateNotificationFromCode("dornenor.notifications.shipping.MoneyReceived", player.Step, NotificationParams.EmptyParams, false);
                    player.PlayerEntityLogic.ShowNotification(notification);
                }
            }
        }

        public bool HasRegisteredShippingBox(Entity owner)
        {
            var logic = owner.PlayerEntityLogic;

            ShippingEntry ignored;
            return _shippingBoxesByOwner.TryGetValue(logic.Uid(), out ignored);
        }

        /// <summary>
        /// A new owner gets a fresh entry. An owner who is already registered keeps their queued
        /// orders and is moved to the new dock, with the old dock unclaimed if its entity still
        /// exists. Only "box" is written to storage; the stored order queue is left as it is.
        /// </summary>
        public void RegisterShippingBox(Entity shippingBox, Entity owner, Universe universe)
        {
            var logic = owner.PlayerEntityLogic;
            ShippingEntry box;
            if(!_shippingBoxesByOwner.TryGetValue(logic.Uid(), out box))
            {
                box = new ShippingEntry(shippingBox.Id);
            }
            else
            {
                Entity entity;
                universe.TryGetEntity(box.ShippingBoxId, out entity);
                if (entity == null)
                {
                    Logger.WriteLine("Shipping box: " + box.ShippingBoxId + " does not exist!");
                }
                else
                {
                    var oldLogic = entity.Logic as ShippingDockTileStateEntityLogic;
                    if (oldLogic != null)
                        oldLogic.Unclaim();
                }
                
                box.ChangeShippingBox(shippingBox.Id);
            }
            // The indexer assignment covers both the new-entry and the moved-entry cases.
            _shippingBoxesByOwner[logic.Uid()] = box;

            var entry = _persistenceBlob.Get().FetchBlob(logic.Uid());
            entry.SetLong("box", shippingBox.Id.Id);
            _persistenceBlob.Flush();

            var notification = GameContext.NotificationDatabase.CreateNotificationFromCode("dornenor.notifications.shipping.Claimed", owner.Step, NotificationParams.EmptyParams, false);
            logic.ShowNotification(notification);
        }

        /// <summary>
        /// Does nothing unless the given id matches the owner's current dock, so removing some
        /// other or earlier dock leaves the current registration intact.
        /// </summary>
        public void RemoveShippingBox(string owner, EntityId shippingBox, EntityUniverseFacade universe)
        {
            ShippingEntry registeredBox;
            if (!_shippingBoxesByOwner.TryGetValue(owner, out registeredBox)) return;
            if (shippingBox != registeredBox.ShippingBoxId)
                return;

            // The refund total is computed before the entry is dropped; this also registers each
            // queued stack as a sale.
            var returnedValue = this.RegisterTotalOrderCancellation(registeredBox, universe);
            _shippingBoxesByOwner.Remove(owner);

            var persistanceBlob = _persistenceBlob.Get();
            persistanceBlob.Delete(owner);
            _persistenceBlob.Flush();

            Entity entity;
            // The refund and the pending-order clear are applied only when an entity matches the
            // owner id.
            if(universe.TryGetEntityByGUID(owner, out entity))
            {
                this.RefundTotalOrderCancellation(entity, returnedValue);
            }
        }

        /// <summary>
        /// The first call sets and persists the flag whatever the outcome. It registers the box
        /// automatically only when no boxes are registered yet and exactly one player exists, and
        /// then returns that player's id; otherwise it returns an empty string.
        /// </summary>
        public string HintUnclaimedShippingBox(EntityId shippingBox, Universe universe)
        {
            if (_associatedInitialShippingBox) return "";
            _associatedInitialShippingBox = true;
            _persistenceBlob.Get().SetBool("associatedInitialShippingBox", true);
            _persistenceBlob.Flush();

            if (_shippingBoxesByOwner.Count > 0) return "";
            Entity shippingBoxEntity;
            if (universe.TryGetEntity(shippingBox, out shippingBoxEntity))
            {
                var players = Allocator.EntityLystAllocator.Allocate();
                universe.GetPlayers(players);
                if (players.Count == 1)
                {
                    var player = players[0];
                    // The pooled player list is released on both paths, and here before
                    // RegisterShippingBox runs.
                    players.Clear();
                    Allocator.EntityLystAllocator.Release(ref players);
                    this.RegisterShippingBox(shippingBoxEntity, player, universe);
                    return player.PlayerEntityLogic.Uid();
                }
                players.Clear();
                Allocator.EntityLystAllocator.Release(ref players);
            }

            return "";
        }

        /// <summary>
        /// Does nothing for non-player entities and for owners without a registered box.
        /// </summary>
        public void RequestPendingOrdersFor(Entity owner)
        {
            var logic = owner.PlayerEntityLogic;
            if (logic == null) return;

            ShippingEntry entry;
            if (!_shippingBoxesByOwner.TryGetValue(logic.Uid(), out entry)) return;

            logic.ShowPendingOrders(entry.OrderQueue);
        }

        /// <summary>
        /// Returns true when any item in the dock inbox has the given item code. It returns false
        /// when there is no registration, the entity is missing or isn't a dock, or the inbox is
        /// empty.
        /// </summary>
        public bool ItemOnShippingDock(Entity player, string itemCode, EntityUniverseFacade universe)
        {
            var logic = player.PlayerEntityLogic;

            ShippingEntry registeredBox;
            if (!_shippingBoxesByOwner.TryGetValue(logic.Uid(), out registeredBox))
            {
                return false;
            }
            Entity entity;
            ShippingDockTileStateEntityLogic shippingBox = null;
            if (universe.TryGetEntity(registeredBox.ShippingBoxId, out entity))
                shippingBox = entity.Logic as ShippingDockTileStateEntityLogic;

            var result = false;

            if (shippingBox != null && shippingBox.InboxItemCount > 0)
            {
                foreach (var itemStack in shippingBox.InboxItems)
                {
                    if (itemStack.Item.GetItemCode() == itemCode)
                    {
                        result = true;
                        break;
                    }
                }
                return result;
            }

            return false;
        }

        /// <summary>
        /// Queued orders are checked first, then the items already delivered to the dock.
        /// </summary>
        public bool HasOrderedItem(Entity player, string itemCode, EntityUniverseFacade universe)
        {
            var logic = player.PlayerEntityLogic;
            ShippingEntry shippingBox;

            if (!_shippingBoxesByOwner.TryGetValue(logic.Uid(), out shippingBox))
            {
                return false;
            }

            foreach (var order in shippingBox.OrderQueue)
            {
                // Empty slots (a PerItemValue of 0) may still hold a stack, so they are skipped.
                if (order.IsNull()) continue;
                if (order.ItemStack.Item.GetItemCode() == itemCode) return true;
            }

            return this.ItemOnShippingDock(player, itemCode, universe);
        }

        /// <summary>
        /// Ships queued orders at once and at no cost, but not while the dock inbox still holds
        /// items; it returns without a message when there is no registration or no entity.
        /// </summary>
        public void FreeExpedite(Entity player, EntityUniverseFacade universe)
        {
            var logic = player.PlayerEntityLogic;
            ShippingEntry shippingBox;

            if (!_shippingBoxesByOwner.TryGetValue(logic.Uid(), out shippingBox))
            {
                return;
            }
            Entity entity;
            if (!universe.TryGetEntity(shippingBox.ShippingBoxId, out entity)) return;
            var boxLogic = entity.Logic as ShippingDockTileStateEntityLogic;
            if (boxLogic != null && boxLogic.InboxItemCount > 0)
            {
                return;
            }
            
            ShipOrders(logic.Uid(), shippingBox, boxLogic, universe);
        }

        /// <summary>
        /// The cost is the sum over slots of value times count, scaled by the percentage and
        /// truncated, plus the flat rate. For example, orders of 3 at 10 and 4 at 5 sum to 50; with
        /// a percentage of 0.5 and a flat rate of 20 the cost is 25 + 20 = 45. Shipped slots have a
        /// value of 0 and add nothing.
        /// </summary>
        public void ExpediteOrders(Entity player, EntityUniverseFacade universe)
        {
            var logic = player.PlayerEntityLogic;
            ShippingEntry registeredBox;

            if (!_shippingBoxesByOwner.TryGetValue(logic.Uid(), out registeredBox))
            {
                Notification notification = GameContext.NotificationDatabase.CreateNotificationFromCode("dornenor.notifications.shipping.NoBox", player.Step, NotificationParams.EmptyParams, false);
                logic.ShowNotification(notification);
                return;
            }

            // get price
            int cost = 0;
            foreach (OrderEntry order in registeredBox.OrderQueue)
            {
                cost += order.PerItemValue * order.ItemStack.Count;
            }
            cost = (int)(cost * Constants.ExpediteShippingItemCostPercentage);
            cost += Constants.ExpediteShippingFlatRate;
            

            // check if player can afford it
            if (!player.Inventory.CanAfford(cost))
            {
                Notification notification = GameContext.NotificationDatabase.CreateNotificationFromCode("dornenor.notifications.shipping.notEnoughMoney", player.Step, NotificationParams.EmptyParams, false);
                logic.ShowNotification(notification);
                return;
            }

            //get the shipping box
            Entity entity;
            if (!universe.TryGetEntity(registeredBox.ShippingBoxId, out entity))
            {
                return;
            }

            var boxLogic = entity.Logic as ShippingDockTileStateEntityLogic;
            if (boxLogic != null && boxLogic.InboxItemCount > 0)
            {
                Notification notification = GameContext.NotificationDatabase.CreateNotificationFromCode("dornenor.notifications.shipping.ItemsAlreadyOnDock", player.Step, NotificationParams.EmptyParams, false);
                logic.ShowNotification(notification);
                return;
            }


            // take the money form the player
            player.Inventory.AdjustMoney(-1 * cost, false);

            // ship the orders
            ShipOrders(logic.Uid(), registeredBox, boxLogic, universe);
        }


        /// <summary>
        /// Computes the full refund, zeroes every slot's value, resets the count, rewrites storage
        /// and refreshes the player's order view. It then pays back the total, flushes, and sends a
        /// notice when the refund is above 0.
        /// </summary>
        public void CancelAllOrders(Entity player, EntityUniverseFacade universe)
        {
            var logic = player.PlayerEntityLogic;
            ShippingEntry registeredBox;

            if (!_shippingBoxesByOwner.TryGetValue(logic.Uid(), out registeredBox))
            {
                Notification notification = GameContext.NotificationDatabase.CreateNotificationFromCode("dornenor.notifications.shipping.NoBox", player.Step, NotificationParams.EmptyParams, false);
                logic.ShowNotification(notification);
                return;
            }

            // register money and weights
            var value = this.RegisterTotalOrderCancellation(registeredBox, universe);

            // clear orders
            for (int i = 0; i < registeredBox.OrderQueue.Length; i++)
            {
                registeredBox.OrderQueue[i].PerItemValue = 0;
            }
            registeredBox.OrderCount = 0;

            var orderQueue = _persistenceBlob.Get().FetchBlob(logic.Uid()).FetchBlob("orderQueue");
            for (var i = 0; i < registeredBox.OrderQueue.Length; i++)
            {
                if (!registeredBox.OrderQueue[i].IsNull())
                {
                    var entryBlob = orderQueue.FetchBlob(IntegerStrings.ToString(i));
                    registeredBox.OrderQueue[i].Store(entryBlob);
                }
                else
                {
                    Blob existingEntry;
                    if (orderQueue.TryGetBlob(IntegerStrings.ToString(i), out existingEntry)) registeredBox.OrderQueue[i].Store(existingEntry);
                }
            }

            logic.ShowPendingOrders(registeredBox.OrderQueue);
            // give money back
            player.Inventory.AdjustMoney(value, false);

            _persistenceBlob.Flush();

            if (value > 0)
            {
                var notification = GameContext.NotificationDatabase.CreateNotificationFromCode("dornenor.notifications.shipping.Refund", player.Step, NotificationParams.CreateFromInt(value), false);
                logic.ShowNotification(notification);
            }
        }

        /// <summary>
        /// A slot index that is out of range, or points at an empty slot, is ignored without any
        /// message.
        /// </summary>
        public void CancelOrderInSlot(Entity player, int slot, EntityUniverseFacade universe)
        {
            var logic = player.PlayerEntityLogic;
            ShippingEntry registeredBox;

            if (!_shippingBoxesByOwner.TryGetValue(logic.Uid(), out registeredBox))
            {
                Notification notification = GameContext.NotificationDatabase.CreateNotificationFromCode("dornenor.notifications.shipping.NoBox", player.Step, NotificationParams.EmptyParams, false);
                logic.ShowNotification(notification);
                return;
            }

            if (slot < 0 || slot >= registeredBox.OrderQueue.Length || registeredBox.OrderQueue[slot].IsNull())
            {
                return;
            }

            // get money
            var value = registeredBox.OrderQueue[slot].ItemStack.Count * registeredBox.OrderQueue[slot].PerItemValue;
            // register money and weights
            universe.RegisterItemSale(registeredBox.OrderQueue[slot].ItemStack);

            registeredBox.OrderQueue[slot].PerItemValue = 0;
            registeredBox.OrderCount--;

            var orderQueue = _persistenceBlob.Get().FetchBlob(logic.Uid()).FetchBlob("orderQueue");
            // Every slot is rewritten, as in the other order changes, so the stored entry for the
            // cancelled slot picks up its zero value.
            for (var i = 0; i < registeredBox.OrderQueue.Length; i++)
            {
                if (!registeredBox.OrderQueue[i].IsNull())
                {
                    var entryBlob = orderQueue.FetchBlob(IntegerStrings.ToString(i));
                    registeredBox.OrderQueue[i].Store(entryBlob);
                }
                else
                {
                    Blob existingEntry;
                    if (orderQueue.TryGetBlob(IntegerStrings.ToString(i), out existingEntry)) registeredBox.OrderQueue[i].Store(existingEntry);
                }
            }

            logic.ShowPendingOrders(registeredBox.OrderQueue);
            // give money back
            player.Inventory.AdjustMoney(value, false);

            _persistenceBlob.Flush();

            if (value > 0)
            {
                var notification = GameContext.NotificationDatabase.CreateNotificationFromCode("dornenor.notifications.shipping.Refund", player.Step, NotificationParams.CreateFromInt(value), false);
                logic.ShowNotification(notification);
            }
        }

        /// <summary>
        /// Sums value times count over non-empty slots and registers each stack as a sale; for
        /// example, slots of 2×30 and 5×4 return 80. The slots are left untouched, and callers
        /// clear them.
        /// </summary>
        private int RegisterTotalOrderCancellation(ShippingEntry registeredBox, EntityUniverseFacade universe)
        {
            var value = 0;

            for (var i = 0; i < registeredBox.OrderQueue.Length; i++)
            {
                if (registeredBox.OrderQueue[i].IsNull())
                {
                    continue;
                }

                universe.RegisterItemSale(registeredBox.OrderQueue[i].ItemStack);
                value += registeredBox.OrderQueue[i].ItemStack.Count * registeredBox.OrderQueue[i].PerItemValue;
            }

            return value;
        }

        /// <summary>
        /// Clears the player's pending-order view, adds the refund to their money, and sends a
        /// notice only when the amount is above 0.
        /// </summary>
        private void RefundTotalOrderCancellation(Entity player, int value)
        {
            var logic = player.PlayerEntityLogic;
            logic.ClearPendingOrders();

            player.Inventory.AdjustMoney(value, false);

            if (value > 0)
            {
                var notification = GameContext.NotificationDatabase.CreateNotificationFromCode("dornenor.notifications.shipping.Refund", player.Step, NotificationParams.CreateFromInt(value), false);
                logic.ShowNotification(notification);
            }
        }

        /// <summary>
        /// Checks run in this order: registration, affordability, the order-count limit, then a
        /// free slot; each failure shows its own notice and returns false.
        /// </summary>
        public bool TryQueueItemsForOrder(ItemStack stack, Entity player, EntityUniverseFacade universe)
        {
            var logic = player.PlayerEntityLogic;
            ShippingEntry registeredBox;

            if (!_shippingBoxesByOwner.TryGetValue(logic.Uid(), out registeredBox))
            {
                Notification notification = GameContext.NotificationDatabase.CreateNotificationFromCode("dornenor.notifications.shipping.NoBox", player.Step, NotificationParams.EmptyParams, false);
                logic.ShowNotification(notification);
                return false;
            }

            var newValue = 0;
            var buyPrice = universe.GetItemBuyPrice(logic, stack.Item);
            // The charge is the buy price times the stack count; for example, 6 items at 12 each
            // cost 72.
            newValue += buyPrice * stack.Count;

            if (!player.Inventory.CanAfford(newValue))
            {
                Notification notification = GameContext.NotificationDatabase.CreateNotificationFromCode("dornenor.notifications.shipping.notEnoughMoney", player.Step, NotificationParams.EmptyParams, false);
                logic.ShowNotification(notification);
                return false;
            }

            if (registeredBox.OrderCount >= Constants.MaxDeliveredItemsPerDay)
            {
                Notification notification = GameContext.NotificationDatabase.CreateNotificationFromCode("dornenor.notifications.shipping.NoMoreSlots", player.Step, NotificationParams.EmptyParams, false);
                logic.ShowNotification(notification);
                return false;
            }

            var orderQueue = _persistenceBlob.Get().FetchBlob(logic.Uid()).FetchBlob("orderQueue");

            // The price is read again for the stored entry, while the amount charged later is the
            // newValue computed from the first read.
            buyPrice = universe.GetItemBuyPrice(logic, stack.Item);
            universe.RegisterItemPurchase(stack);
            var order = new OrderEntry(stack, buyPrice);

            var slot = registeredBox.FindFirstFreeSlot();
            if (slot == -1)
            {
                Notification notification = GameContext.NotificationDatabase.CreateNotificationFromCode("dornenor.notifications.shipping.NoMoreSlots", player.Step, NotificationParams.EmptyParams, false);
                logic.ShowNotification(notification);
                return false;
            }

            registeredBox.OrderQueue[slot] = order;
            registeredBox.OrderCount++;

            NotificationParams stackAmountParams = new NotificationParams(2);
            stackAmountParams.SetInt(0, stack.Count);
            stackAmountParams.SetTranslation(1, stack.Item.GetItemCode() + ".name");
            Notification notificationSuccess = GameContext.NotificationDatabase.CreateNotificationFromCode("dornenor.notifications.shipping.OrderSuccess", player.Step, stackAmountParams, false);
            logic.ShowNotification(notificationSuccess);

            // Every slot is written back, so the new order reaches the owner's stored order queue
            // before the flush.
            for (var i=0; i < registeredBox.OrderQueue.Length; i++)
            {
                if (!registeredBox.OrderQueue[i].IsNull())
                {
                    var entryBlob = orderQueue.FetchBlob(IntegerStrings.ToString(i));
                    registeredBox.OrderQueue[i].Store(entryBlob);
                }
                else
                {
                    Blob existingEntry;
                    if (orderQueue.TryGetBlob(IntegerStrings.ToString(i), out existingEntry)) registeredBox.OrderQueue[i].Store(existingEntry);
                }
            }
            
            // Money is deducted only after the slot is filled, so none of the earlier rejections
            // charge the player.
            player.Inventory.AdjustMoney(-1 * newValue, false);

            logic.ShowPendingOrders(registeredBox.OrderQueue);
            _persistenceBlob.Flush();

            return true;
        }
    }
}
