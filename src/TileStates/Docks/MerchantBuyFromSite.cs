/*
 * Runs one dock site of a shop counter. With sell mode on, the site sells its docked item to
 * players and keeps a ledger of what it sold, so that the same items can be handed back for money.
 * TryUndock charges coins or starbits, gives the item and adds it to the ledger. TryDock takes
 * ledger items back and pays the seller. Update recomputes the shown total and single prices when
 * a ledger store is pending or the ledger revision has moved. Store writes the ledger under a
 * revision number, and MerchantInnerRestore rebuilds it only when that revision differs. With sell
 * mode off, docking, undocking and exploding defer to the base dock site.
 */
using System;
using System.Collections.Generic;
using Plukit.Base;
using Dornenor.Behavior.Entities;
using Dornenor.Client;
using Dornenor.Core;
using Dornenor.Docks;
using Dornenor.Effects;
using Dornenor.Entities;
using Dornenor.Items;
using Dornenor.Items.ItemComponents;
using Dornenor.Logic;
using Dornenor.Notifications;
using Dornenor.Player;
using Logger = Plukit.Base.Logger;

namespace Dornenor.TileStates.Docks
{
	public sealed class MerchantBuyFromSite : DockSite
	{
		/// <summary>
		/// Ledger of stacks bought here. TryUndock merges repeat purchases of the same item (by
		/// Same) into one entry, and TryDock draws entries down when items are sold back. The list
		/// comes from the shared allocator in the constructor and goes back to it in Dispose.
		/// </summary>
		private List<ItemStack> _soldItems;

		/// <summary>
		/// Raised once per Store call that writes the ledger. MerchantInnerRestore compares the
		/// stored value with this one and skips rebuilding a ledger it already holds.
		/// </summary>
		private long _soldItemsRevision;
		public int TotalBuyPrice { get; private set; }
		public int SingleBuyPrice { get; private set; }

		public bool SellForStarbits { get; private set; }

		/// <summary>
		/// Ledger revision at which Update last computed the prices. When Store raises
		/// _soldItemsRevision past it, the prices are recomputed.
		/// </summary>
		private long _prevTotalPriceSoldItemRevision;
		/// <summary>
		/// Set by every ledger or mode change. It makes NeedsStorage report true and makes Store
		/// write the ledger and prices, and Store then clears it.
		/// </summary>
		private bool _soldItemsNeedsStore;
		public bool SellMode { get; private set; }

		/// <summary>
		/// Makes Update force one more store after its first price computation, so the first prices
		/// it computes are written out.
		/// </summary>
		private bool _firstRun = true;
		public MerchantBuyFromSite(Entity entity, DockSiteId dockSiteId, DockSiteConfiguration dockInfo, bool sellMode) : base(entity, dockSiteId, dockInfo)
		{
			SellMode = sellMode;
			SellForStarbits = dockInfo.IsStarbitsSite;
			this._soldItems = Allocator.ItemStackListAllocator.Allocate();
			this._soldItemsNeedsStore = true;
		}

		public override void Dispose()
		{
			_soldItems.Clear();
			Allocator.ItemStackListAllocator.Release(ref _soldItems);
			base.Dispose();
		}

		public override void Update(Timestep timestep, EntityUniverseFacade universe)
		{
			base.Update(timestep, universe);
			if (!SellMode)
			{
				return;
			}

			// Prices are recomputed on every tick while a store is pending, and once more after
			// Store raises the revision. Otherwise the cached values stand.
			if (this._soldItemsNeedsStore || !(this._prevTotalPriceSoldItemRevision == this._soldItemsRevision))
			{
				this._prevTotalPriceSoldItemRevision = this._soldItemsRevision;

				if (this.IsEmpty())
				{
					this.TotalBuyPrice = 0;
					this.SingleBuyPrice = 0;
				}
				else
				{
					try
					{
						// The starbit price is the per-item Value rounded up. For example, Value
						// 0.4 with 3 docked gives a total of ceil(1.2) = 2 and a single price of
						// ceil(0.4) = 1. With no price component, each item costs one starbit.
						if (this.SellForStarbits)
						{
							StarbitPriceComponent starbitPriceComponent = this.DockedItem.Stack.Item.GetComponents().GetOrDefault<StarbitPriceComponent>();
							if (starbitPriceComponent != null)
							{
								this.TotalBuyPrice = (int)Math.Ceiling(starbitPriceComponent.Value * this.DockedItem.Stack.Count);
								this.SingleBuyPrice = (int)Math.Ceiling(starbitPriceComponent.Value);
							}
							else
							{
								this.TotalBuyPrice = this.DockedItem.Stack.Count;
								this.SingleBuyPrice = 1;
							}
						}
						else
						{
							// Coin prices for the tag are asked with no player (null), whereas
							// TryUndock passes the buying player when it charges.
							this.TotalBuyPrice = universe.GetItemStackBuyPrice(null, this.DockedItem.Stack);
							this.SingleBuyPrice = universe.GetItemBuyPrice(null, this.DockedItem.Stack.Item);
						}
					}
					catch (Exception e)
					{
						// A failing price lookup logs the error, zeroes both prices and explodes
						// the site. In sell mode that only empties the dock slot.
						Logger.LogException(e);
						this.TotalBuyPrice = 0;
						this.SingleBuyPrice = 0;
						this.Explode(this._entity,universe);
					}
				}

				// Flags one extra store after the first computation so the freshly computed prices
				// get written.
				if (this._firstRun)
				{
					this._soldItemsNeedsStore = true;
					this._firstRun = false;
				}
			}
		}

		/// <summary>
		/// Effects stop in both modes. In sell mode the base Explode is not called: only the docked
		/// player and item are cleared here, and a store is flagged.
		/// </summary>
		public override void Explode(Entity parent, EntityUniverseFacade facade)
		{
			if (this.HasEffectQueue())
			{
				this.EffectQueue.StopAll();
			}
			if (!SellMode)
			{
				base.Explode(parent, facade);
				return;
			}
			this.DockedPlayer = EntityId.NullEntityId;
			this.DockedItem = default(DockedItemEntry);
			this._needsStore = true;
		}

		/// <summary>
		/// Called by the counter's ClearInventory when it restocks. After this, nothing bought
		/// earlier can be sold back here.
		/// </summary>
		public void ResetBuyback()
		{
			this._soldItems.Clear();
			this._soldItemsNeedsStore = true;
		}

		/// <summary>
		/// In sell mode, docking means selling back. Only items that CanDock allows are accepted,
		/// the ledger entry is reduced, and the seller is paid. Starbit sites refuse every
		/// sell-back.
		/// </summary>
		public override bool TryDock(Entity entity, EntityUniverseFacade facade, ItemStack stack, uint rotation)
		{
			if (!SellMode)
			{
				return base.TryDock(entity, facade, stack, rotation);
			}

			if (SellForStarbits)
				return false;

			// CanDock returns above zero only when the stack matches the docked item and has a
			// ledger entry, so the FindIndex lookups below find that entry.
			if (this.CanDock(stack) <= 0)
			{
				return false;
			}
			ValidDockable validDockable = this.FindEntry(stack.Item);
			if (validDockable == null)
			{
				return false;
			}
			if (!validDockable.PlaceSoundGroup.IsNullOrEmpty())
			{
				BaseEffects.PlaySound(this._entity, validDockable.PlaceSoundGroup, -1.0);
			}
			if (!validDockable.EffectTrigger.IsNullOrEmpty())
			{
				this.EffectQueue.Trigger(new EffectTrigger(validDockable.EffectTrigger));
			}

			int index = this._soldItems.FindIndex(x => x.Item.Same(stack.Item));
			// Selling more than the ledger holds removes the entry entirely. The payment below
			// uses only the count that the ledger holds.
			int soldCount = Math.Min(stack.Count, this._soldItems[index].Count);
			ItemStack soldStack = new ItemStack(stack.Item, soldCount);
			// Worked case: the ledger holds 5 and the player sells 3, so remaining is 2 and the
			// entry shrinks to 2. If the player sells 7, remaining is -2, the entry is removed and
			// only soldCount 5 is paid for.
			int remaining = this._soldItems[index].Count - stack.Count;
			if (remaining <= 0)
			{
				_soldItems.RemoveAt(index);
			}
			else
			{
				_soldItems[index] = new ItemStack(_soldItems[index].Item, remaining);
			}
			_soldItemsNeedsStore = true;
			// The payout is priced with the buy-price lookup for the seller's logic. The sale is
			// then registered with the universe using the same stack.
			int money = facade.GetItemStackBuyPrice(entity.PlayerEntityLogic, soldStack);
			entity.Inventory.AdjustMoney(money, false);
			Notification notification = GameContext.NotificationDatabase.CreateNotificationFromCode("dornenor.notifications.merchant.received", entity.Step, NotificationParams.CreateFromInt(money));
			entity.PlayerEntityLogic.ShowNotification(notification);
			facade.RegisterItemSale(soldStack);
			return true;
		}

		/// <summary>
		/// In sell mode, returns how many items of the offered stack may be sold back, and 0 for
		/// any refusal.
		/// </summary>
		public override int CanDock(ItemStack stack)
		{
			if (!this.SellMode)
			{
				return base.CanDock(stack);
			}

			if (SellForStarbits)
				return 0;

			if (stack.IsNull())
			{
				return 0;
			}
			if (this.Config.DisallowManualDocking)
			{
				return 0;
			}
			if (this.IsBusy())
			{
				return 0;
			}
			if (!this.CanDockConfigCheck(stack.Item))
			{
				return 0;
			}
			// Only the item currently docked on this site can be sold back here, even if the
			// ledger holds others.
			if (this.DockedItem.Stack.IsNull() || !this.DockedItem.Stack.Item.Same(stack.Item))
			{
				return 0;
			}
			int index = this._soldItems.FindIndex(x => x.Item.Same(stack.Item));
			if (index < 0)
			{
				return 0;
			}
			// Caps the offer at what the ledger holds. For example, 10 offered against 4 recorded
			// gives 4.
			int clamped = stack.Count.Clamp(0, this._soldItems[index].Count);
			return clamped;
		}

		/// <summary>
		/// Performs a purchase. The argument checks run in both modes. In sell mode the steps run
		/// in order: totem gate, quantity, affordability, space, spawning the item, charging the
		/// player, then the ledger entry and notifications. Any check that fails returns false
		/// before money changes hands.
		/// </summary>
		public override bool TryUndock(PlayerEntityLogic player, EntityUniverseFacade facade, int quantity, int mult)
		{
			if (player == null)
			{
				throw new ArgumentNullException("player");
			}
			if (player.Inventory() == null)
			{
				throw new ArgumentException("Player doesn't have inventory.", "player");
			}
			if (facade == null)
			{
				throw new ArgumentNullException("facade");
			}

			if (!this.SellMode)
				return base.TryUndock(player, facade, quantity, mult);

			if (this.IsEmpty())
			{
				return false;
			}
			if (!player.TryGetDockedItemSite(facade, out DockSite dockSite))
			{
				return false;
			}
			Entity playerEntity = player.PlayerEntity;

			// When the counter has a loot pool, a pool entry that lists the docked stack and names
			// a gate totem blocks the purchase until the village has a valid totem meeting that
			// tier. A tier above 0 produces the message that includes the tier.
			ShopCounterTileStateEntityLogic shopSite = this._entity.Logic as ShopCounterTileStateEntityLogic;
			if (shopSite != null && !shopSite.GetLoot().IsNullOrEmpty())
			{
				var pool = GameContext.TreasureDatabase.GetPool(shopSite.GetLoot());
				foreach (var entry in pool.GetEntries())
				{
					if (entry.ItemStacks == null)
						continue;
					if (entry.ItemStacks.Contains(this.DockedItem.Stack) && !entry.GateTotem.IsNullOrEmpty())
					{
						if (!ServerContext.VillageDirector.Village.TryGetValidTotemThatMeetsTier(entry.GateTotem, entry.GateTotemTier, out Behavior.Totem totem))
						{
							var blob = Plukit.Base.BlobAllocator.Blob(true);
							Notification error;
							if (entry.GateTotemTier > 0)
							{
								blob.SetString("code", "dornenor.notifications.merchant.RequiresTotemTier");
								var param = new NotificationParams(2);
								param.SetTranslation(0, entry.GateTotem + ".name");
								param.SetInt(1, entry.GateTotemTier);
								error = GameContext.NotificationDatabase.CreateNotification(blob, playerEntity.Step, param, true);
							}
							else
							{
								blob.SetString("code", "dornenor.notifications.merchant.RequiresTotem");
								error = GameContext.NotificationDatabase.CreateNotification(blob, playerEntity.Step, NotificationParams.CreateFromTranslation(entry.GateTotem + ".name"), true);
							}

							player.ShowNotification(error);
							return false;
						}
					}
				}
			}

			// A quantity of -1 means the whole docked count, and mult multiplies it. For example,
			// quantity 3 with mult 4 buys 12 items.
			if (mult < 1)
			{
				return false;
			}
			if (quantity == -1)
			{
				long fullQuantity = this.DockedItem.Stack.Count;
				if (fullQuantity > int.MaxValue)
				{
					return false;
				}
				quantity = (int)fullQuantity;
			}
			if (quantity < 1)
			{
				return false;
			}
			// The product is formed in long so that a count above int.MaxValue is refused instead
			// of wrapping.
			long totalCount = (long)quantity * mult;
			if (totalCount > int.MaxValue)
			{
				return false;
			}

			//We check that the player has enough money
			int buyPrice;
			if (SellForStarbits)
			{
				StarbitPriceComponent starbitPriceComponent = this.DockedItem.Stack.Item.GetComponents().GetOrDefault<StarbitPriceComponent>();
				if (starbitPriceComponent != null)
				{
					// The starbit charge is rounded up over the whole count. For example, Value
					// 0.4 × 12 = 4.8 is charged as 5.
					double starbitPrice = Math.Ceiling(starbitPriceComponent.Value * totalCount);
					if (starbitPrice > int.MaxValue)
					{
						return false;
					}
					buyPrice = (int)starbitPrice;
				}
				else
				{
					// With no starbit price, one starbit is charged per item.
					buyPrice = (int)totalCount;
				}

				if (!playerEntity.Inventory.CanAffordStarbits(buyPrice))
				{
					Notification error = GameContext.NotificationDatabase.CreateNotificationFromCode("dornenor.notifications.merchant.NotEnoughStarbits", playerEntity.Step, NotificationParams.EmptyParams);
					player.ShowNotification(error);
					return false;
				}

			}
			else
			{
				// The unit price is widened to long before multiplying. For example, 7 × 12 = 84,
				// and anything above int.MaxValue is refused.
				long coinPrice = (long)facade.GetItemBuyPrice(player, this.DockedItem.Stack.Item) * totalCount;
				if (coinPrice > int.MaxValue)
				{
					return false;
				}
				buyPrice = (int)coinPrice;
				if (!playerEntity.Inventory.CanAfford(buyPrice))
				{
					Notification error = GameContext.NotificationDatabase.CreateNotificationFromCode("dornenor.notifications.merchant.NotEnoughMoney", playerEntity.Step, NotificationParams.EmptyParams);
					player.ShowNotification(error);
					return false;
				}
			}

			// We check if we have space for the item.
			Item item = this.DockedItem.Stack.Item;
			// A craft item marked DecomposeOnPickup needs one slot plus one per contained item.
			// Its contents are dropped as separate single items with pickup attempted, and the
			// player receives a copy with no contents and decomposition turned off.
			CraftItem craftItem = item as CraftItem;
			if (craftItem != null && craftItem.DecomposeOnPickup)
			{
				int contains = craftItem.ContainsCount() + 1;
				if (contains > player.InventorySpace())
				{
					Notification error = GameContext.NotificationDatabase.CreateNotificationFromCode("dornenor.notifications.inventorySpaceNeeded", playerEntity.Step, NotificationParams.CreateFromInt(contains));
					player.ShowNotification(error);
					return false;
				}
				if (craftItem.HasContains())
				{
					foreach (CraftItem drop in craftItem.Contains)
					{
						ItemEntityBuilder.SpawnDroppedItem(this._entity, facade, new ItemStack(drop, 1), this._entity.Physics.Position, this._entity.Physics.Velocity, Vector3D.Zero, SpawnDroppedFlags.AttemptPickup, -1);
					}
					craftItem.Contains.Clear();
				}

				CraftItem decomposed = craftItem.CopyWithoutAnyContainingItems();
				decomposed.DecomposeOnPickup = false;
				item = decomposed;
			}
			else
			{
				// Otherwise, an UndockItem blob configured for this dock spawns a different item
				// to hand over. Without one, the player gets a copy of the docked item.
				ValidDockable validDockable = this.FindEntry(this.DockedItem.Stack.Item);
				if (validDockable != null && validDockable.UndockItem != null)
				{
					Blob undockItem = validDockable.UndockItem;
					item = GameContext.ItemDatabase.SpawnItem(undockItem, null);
				}
				else
					item = this.DockedItem.Stack.Item.Copy();
			}

			if (item == null)
			{
				Logger.WriteLine("Give item was somehow null.");
				return false;
			}

			//We create the item for the player and give it to him
			ItemStack giveStack = new ItemStack(item, quantity * mult);
			// The check passes when the inventory can take only part of the stack.
			if (!player.CanFitSomeOfStackInInventory(giveStack))
			{
				Notification error = GameContext.NotificationDatabase.CreateNotificationFromCode("dornenor.notifications.inventoryFull", playerEntity.Step, NotificationParams.EmptyParams);
				player.ShowNotification(error);
				return false;
			}

			// The item is spawned before the payment is taken.
			ItemEntityBuilder.SpawnDroppedItem(playerEntity, facade, giveStack, this._entity.Physics.Position, this._entity.Physics.Velocity, Vector3D.Zero, SpawnDroppedFlags.AttemptPickup, -1);
			//The player pays
			if (SellForStarbits)
				playerEntity.Inventory.BuyWithStarbits(buyPrice);
			else
				playerEntity.Inventory.AdjustMoney(-buyPrice, false);

			//We record the purchase so it can be sold back
			int existingIndex = this._soldItems.FindIndex(x => x.Item.Same(giveStack.Item));
			if (existingIndex < 0)
			{
				this._soldItems.Add(giveStack);
			}
			else
			{
				this._soldItems[existingIndex] = new ItemStack(giveStack.Item, giveStack.Count + this._soldItems[existingIndex].Count);
			}

			this._soldItemsNeedsStore = true;
			// Creative players get no payment notice, but the charging calls above still ran.
			if (!player.CreativeModeEnabled())
			{
				if (SellForStarbits)
				{
					Notification starbitPayment = GameContext.NotificationDatabase.CreateNotificationFromCode("dornenor.notifications.merchant.StarBitsPaid", playerEntity.Step, NotificationParams.CreateFromInt(buyPrice));
					player.ShowNotification(starbitPayment);
				}
				else
				{
					Notification msg = GameContext.NotificationDatabase.CreateNotificationFromCode("dornenor.notifications.merchant.paid", playerEntity.Step, NotificationParams.CreateFromInt(buyPrice));
					player.ShowNotification(msg);
				}
			}
			facade.RegisterItemPurchase(giveStack);
			facade.NotifyMerchant(MerchantNotificationType.Buy, player.PlayerEntity, this.GetEntity().DockTileStateEntityLogic.Location);
			return true;
		}

		/// <summary>
		/// A pending ledger store alone is enough to request storage, whatever the base state.
		/// </summary>
		public override bool NeedsStorage()
		{
			if(this._soldItemsNeedsStore)
				return true;
			return base.NeedsStorage();
		}

		/// <summary>
		/// The ledger and prices are written only when flagged, and each such write raises the
		/// revision. A receiver that already holds that revision then skips the rebuild. The mode
		/// flags are written on every call.
		/// </summary>
		public override void Store(Blob blob)
		{
			base.Store(blob);
			if (this._soldItemsNeedsStore)
			{
				this._soldItemsNeedsStore = false;
				this._soldItemsRevision++;
				blob.SetLong("soldItemsRevision", this._soldItemsRevision);
				blob.SetLong("soldItemsLength", this._soldItems.Count);
				Blob soldItemsStack = blob.FetchBlob("soldItems");
				int count = 0;
				foreach (ItemStack stack in this._soldItems)
				{
					Blob itemStackBlob = soldItemsStack.FetchBlob(IntegerStrings.ToString(count++));
					stack.Store(itemStackBlob.FetchBlob("stack"));
				}
				blob.SetLong("totalBuyPrice", this.TotalBuyPrice);
				blob.SetLong("singleBuyPrice", this.SingleBuyPrice);
			}
			blob.SetBool("sellMode", this.SellMode);
			blob.SetBool("starbitMode", this.SellForStarbits);
		}

		/// <summary>
		/// Writes the full ledger on every call. Unlike Store, it neither raises the revision nor
		/// clears the pending flag.
		/// </summary>
		public override void StorePersistenceData(Blob blob)
		{
			base.StorePersistenceData(blob);
			blob.SetLong("soldItemsRevision", this._soldItemsRevision);
			blob.SetLong("soldItemsLength", this._soldItems.Count);
			Blob soldItemsStack = blob.FetchBlob("soldItems");
			int count = 0;
			foreach (ItemStack stack in this._soldItems)
			{
				Blob itemStackBlob = soldItemsStack.FetchBlob(IntegerStrings.ToString(count++));
				stack.StorePersistenceData(itemStackBlob.FetchBlob("stack"));
			}
			blob.SetLong("totalBuyPrice", this.TotalBuyPrice);
			blob.SetLong("singleBuyPrice", this.SingleBuyPrice);
			blob.SetBool("sellMode", this.SellMode);
			blob.SetBool("starbitMode", this.SellForStarbits);
		}

		public override void Restore(Blob blob)
		{
			base.Restore(blob);			
			MerchantInnerRestore(blob);
		}

		public override void RestoreFromPersistedData(Blob blob)
		{
			base.RestoreFromPersistedData(blob);
			MerchantInnerRestore(blob);
		}

		/// <summary>
		/// The revision defaults to -1 when absent. On a change, extra entries are trimmed,
		/// existing slots are respawned with their current item passed to SpawnItemStack, and new
		/// slots are appended. The sell mode defaults to true when absent, and the starbit mode to
		/// false.
		/// </summary>
		public void MerchantInnerRestore(Blob blob)
		{
			int blobSoldItemRevision = (int)blob.GetLong("soldItemsRevision", -1L);
			if (blobSoldItemRevision != this._soldItemsRevision)
			{
				this._soldItemsRevision = blobSoldItemRevision;
				int length = (int)blob.GetLong("soldItemsLength");
				Blob soldItemsStacks = blob.FetchBlob("soldItems");
				if (this._soldItems.Count > length)
				{
					this._soldItems.RemoveRange(length, this._soldItems.Count - length);
				}
				for (int i = 0; i < length; i++)
				{
					Blob indexStableBlob = soldItemsStacks.GetBlob(IntegerStrings.ToString(i));
					Blob stackBlob = indexStableBlob.GetBlob("stack");

					if (i < this._soldItems.Count)
					{
						ItemStack stack = GameContext.ItemDatabase.SpawnItemStack(stackBlob, this._soldItems[i].Item);
						this._soldItems[i] = stack;
					}
					else
					{
						this._soldItems.Add(GameContext.ItemDatabase.SpawnItemStack(stackBlob, null));
					}

				}
				this.TotalBuyPrice = (int)blob.GetLong("totalBuyPrice");
				// When singleBuyPrice is absent, the single price defaults to 1.
				this.SingleBuyPrice = (int)blob.GetLong("singleBuyPrice", 1);
			}

			this.SellMode = blob.GetBool("sellMode", true);
			this.SellForStarbits = blob.GetBool("starbitMode", false);
			if(this.SellMode && this.DockedItem.Stack.Item is PlaceholderItem)
			{
				Logger.WriteLine("Found a placeholder item in a shop site that is selling. Replacing it with a null item to stop errors.");
				this.DockedItem.Stack = default(ItemStack);
			}
		}

		/// <summary>
		/// Flags a store so that the new mode is written with the next Store call.
		/// </summary>
		public void ToggleSellMode(bool sellMode)
		{
			this.SellMode = sellMode;
			this._soldItemsNeedsStore = true;
		}

		/// <summary>
		/// A site counts as a buy site exactly while sell mode is on.
		/// </summary>
		public override bool IsBuySite()
		{
			return this.SellMode;
		}

		public override string DockVerb()
		{
			return this.SellMode ? "controlHint.verb.SellBack" : base.DockVerb();
		}

		/// <summary>
		/// Merchant sites never count toward totems.
		/// </summary>
		public override bool CanCountToTotems()
		{
			return false;
		}
	}
}
