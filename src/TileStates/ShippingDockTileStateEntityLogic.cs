/*
 * Runs a shipping dock tile that tracks an owner, a running sales value and an inbox of delivered
 * cash and items. Ownership goes to the first player who clicks an unclaimed box, or, at the first
 * update, to the placing player if that player has no registered box yet. Store and Restore keep
 * the live blob in step, while the persistence pair writes a versioned save and resets owners from
 * older versions. When the tile changes and the linger time has passed, inbox cash and items drop
 * as world items and the box is unregistered and removed.
 */
using System.Collections.Generic;
using Plukit.Base;
using Dornenor.Core;
using Dornenor.Docks;
using Dornenor.Entities;
using Dornenor.EntityActions;
using Dornenor.Items;
using Dornenor.Items.Currency;
using Dornenor.Logic;
using Dornenor.Notifications;
using Dornenor.Player;
using Dornenor.Tiles;
using Dornenor.TileStates.Docks;

namespace Dornenor.TileStates {
	public sealed class ShippingDockTileStateEntityLogic: DockTileStateEntityLogic {

	    public string Owner {
            get;
            private set;
        }

	    public string OwnerName {
	        get;
	        private set;
	    }

	    public int SalesValue {
            get;
            private set;
        }

	    public int InboxCash {
	        get;
	        private set;
	    }

	    public ItemStack[] InboxItems {
            get;
            private set;
        }

	    /// <summary>
	    /// Number of leading InboxItems slots in use; ClearInbox and the drop on removal look only
	    /// at slots below it.
	    /// </summary>
	    public int InboxItemCount;

	    /// <summary>
	    /// Entity that placed the box, saved as a raw id under placedBy; it is used at the first
	    /// update to auto-claim the box.
	    /// </summary>
	    EntityId _placedBy;

	    private bool _firstUpdate = true;
		private const string UnclaimedOwner = "unclaimed";

		private readonly List<DockSite> _sellDocks = new List<DockSite>();


		public ShippingDockTileStateEntityLogic(Entity entity) : base(entity) {
			// Starts the inbox cookie at initial so that Construct queues the crate-opening
			// action.
			ActionFacade.SetActionCookie("inboxState", "initial");
            SalesValue = 0;
			InboxCash = 0;
			InboxItems = new ItemStack[Constants.MaxDeliveredItemsPerDay];
			for (var i = 0; i < InboxItems.Length; i++)
				InboxItems[i] = default(ItemStack);
        }

        public void ClearInbox() {
			InboxCash = 0;
			for(int i = 0; i < InboxItemCount; i++) {
				// Only the counts of the used slots are zeroed; the item in each slot stays.
				InboxItems[i].Count = 0;
			}
			InboxItemCount = 0;
		}

		public override void Store() {
		    _blob.SetString("owner", Owner);
		    _blob.SetString("ownerName", OwnerName);
            _blob.SetLong("salesValue", SalesValue);
			_blob.SetLong("inboxCash", InboxCash);
			_blob.SetLong("inboxItemCount", InboxItemCount);
			var aStorage = _blob.FetchBlob("inboxItems");
			// Slots are saved under their index as a string key. A null slot is written only over
			// an existing entry, so a slot emptied since the last store overwrites its old data
			// instead of leaving it.
			for (var i = 0; i < InboxItems.Length; i++) {
				if (!InboxItems[i].IsNull()) {
					var blob = aStorage.FetchBlob(IntegerStrings.ToString(i)).FetchBlob("item");
					InboxItems[i].Store(blob);
				} else {
					Blob existing;
					if (aStorage.TryGetBlob(IntegerStrings.ToString(i), out existing)) {
						InboxItems[i].Store(existing.FetchBlob("item"));
					}
				}
			}
			_blob.SetLong("placedBy", _placedBy.Id);
            base.Store();
		}

        public override void Restore() {
		    Owner = _blob.GetString("owner");
		    OwnerName = _blob.GetString("ownerName");
            SalesValue = (int)_blob.GetLong("salesValue");
			InboxCash = (int)_blob.GetLong("inboxCash");

			var aStorage = _blob.FetchBlob("inboxItems");
			for (var i = 0; i < InboxItems.Length; i++) {
				Blob blobItem;
				if (aStorage.TryGetBlob(IntegerStrings.ToString(i), out blobItem)) {
					var iblob = blobItem.FetchBlob("item");
					// The slot's current item is passed to SpawnItem along with the saved item
					// blob, and the count comes from the blob's quantity field. Slots with no
					// saved entry are reset to default.
					InboxItems[i] = new ItemStack(GameContext.ItemDatabase.SpawnItem(iblob, InboxItems[i].Item), (int)iblob.GetLong("quantity"));
				} else {
					InboxItems[i] = default(ItemStack);
				}
			}

			InboxItemCount = (int)_blob.GetLong("inboxItemCount");
			_placedBy = new EntityId(_blob.GetLong("placedBy", 0));

            base.Restore();
		}

		public void EmptySellDocksAndRegisterSales(EntityUniverseFacade facade) {

            foreach (var site in _sellDocks) {
                // Each non-empty sell slot is reported as a sale before being emptied without
                // exploding. The running value then resets to 0 for all slots at once.
                if (!site.IsEmpty()) facade.RegisterItemSale(site.DockedItem.Stack);
                site.EmptyWithoutExploding(facade);
            }

            SalesValue = 0;
        }

        public void AdjustValue(int val) {
            SalesValue += val;
        }

		public void AddInboxCash(int val) {
			InboxCash += val;
		}

		private void GetSellDocks() {
			foreach (var dock in _dockSites) {
                if (dock.Config.IsSellSlot)
			        _sellDocks.Add(dock);
			}
		}

		public DockSite GetInboxDock() {
			// Returns the first site named as the inbox in the dock definition, or null when none
			// matches.
			var inboxName = _configuration.DockDefinition.Inbox;
			foreach(var dock in _dockSites)
				if(dock.Config.SiteName == inboxName)
					return dock;

			return null;
		}

		public override void Construct(Blob arguments, EntityUniverseFacade entityUniverseFacade) {
            // Owner fields are read before base.Construct runs; ownerName falls back to empty,
            // while owner has no default.
            Owner = arguments.GetString("owner");
            OwnerName = arguments.GetString("ownerName", "");

            base.Construct(arguments, entityUniverseFacade);

            if (ActionFacade.GetActionCookie("inboxState", "initial") == "initial") {
                ActionFacade.NextAction(OpenShippingCrateEntityAction.KindCode());
            }

            GetSellDocks();

            // The first shipping station in a village sets the ShippingStationPlaced global; later
            // ones find the key already there and leave it.
            if (ServerContext.VillageDirector != null && !ServerContext.VillageDirector.Village.Globals.ContainsKey("ShippingStationPlaced"))
                ServerContext.VillageDirector.Village.SetGlobalBool("ShippingStationPlaced", true);
		}

		public override void StorePersistenceData(Blob data) {
            // Owner fields go in the constructData sub-blob, which RestoreFromPersistedData
            // rewrites for old saves before the base restore.
            var cData = data.FetchBlob("constructData");

		    cData.SetString("owner", Owner);
		    cData.SetString("ownerName", OwnerName);

            data.SetLong("salesValue", SalesValue);
			data.SetLong("inboxCash", InboxCash);
			data.SetLong("inboxItemCount", InboxItemCount);
			var aStorage = data.FetchBlob("inboxItems");
			for (var i = 0; i < InboxItems.Length; i++) {
				if (!InboxItems[i].IsNull()) {
					var blob = aStorage.FetchBlob(IntegerStrings.ToString(i)).FetchBlob("item");
					InboxItems[i].StorePersistenceData(blob);
				} else {
					Blob existing;
					if (aStorage.TryGetBlob(IntegerStrings.ToString(i), out existing)) {
						InboxItems[i].StorePersistenceData(existing.FetchBlob("item"));
					}
				}
			}
			data.SetString("inboxState", ActionFacade.GetActionCookie("inboxState", "empty"));
			data.SetLong("placedBy", _placedBy.Id);
            // Version 3 marks saves that carry owner info; any other version is treated as an
            // unowned older box on restore.
            data.SetLong("version", 3);

            base.StorePersistenceData(data);
		}

		public override void RestoreFromPersistedData(Blob data, EntityUniverseFacade facade) {

		    // older version: shipping box without owner info
            // asign it to the first player interacting with it!
            if (data.GetLong("version", 0) != 3) {
                data.GetBlob("constructData").SetString("owner", UnclaimedOwner);
                data.GetBlob("constructData").SetString("ownerName", "");
            }

			// A save taken while the crate-opening action was current resets the cookie to initial
			// before the base restore.
			if (data.GetString("action") == OpenShippingCrateEntityAction.KindCode()) {
				ActionFacade.SetActionCookie("inboxState", "initial");
			}

			base.RestoreFromPersistedData(data, facade);

			SalesValue = (int)data.GetLong("salesValue", 0);
			InboxCash = (int)data.GetLong("inboxCash", 0);

			var aStorage = data.FetchBlob("inboxItems");
			for (var i = 0; i < InboxItems.Length; i++) {
				Blob blobItem;
				if (aStorage.TryGetBlob(IntegerStrings.ToString(i), out blobItem)) {
					var iblob = blobItem.FetchBlob("item");
					InboxItems[i] = new ItemStack(GameContext.ItemDatabase.SpawnItem(iblob, InboxItems[i].Item), (int)iblob.GetLong("quantity"));
				} else {
					InboxItems[i] = default(ItemStack);
				}
			}
			InboxItemCount = (int)data.GetLong("inboxItemCount", 0);
			// The cookie is then taken from the saved inboxState, or set to empty if none was
			// saved.
			ActionFacade.SetActionCookie("inboxState", data.GetString("inboxState", "empty"));
			_placedBy = (EntityId)data.GetLong("placedBy", 0);

            NeedsStore();
		}

        public override void Interact(Entity user, EntityUniverseFacade facade, ControlState main, ControlState alt) {
            if (!Done) {
                // Clicks from an entity without player logic are ignored. Non-click input skips
                // the ownership checks and goes straight to the base interaction.
                if (alt.DownClick || main.DownClick) {
                    var playerLogic = user.PlayerEntityLogic;
                    if (playerLogic == null) {
                        return;
                    }

                    // Claiming uses up the click: the box is registered to the user and the owner
                    // is set, but the base interaction runs only on a later click.
                    if (Owner == UnclaimedOwner) {
                        facade.RegisterShippingBox(Entity, user);

                        Owner = playerLogic.Uid();
                        OwnerName = playerLogic.DisplayName();
                        return;
                    }

                    if (playerLogic.Uid() != Owner) {
                        var notification = GameContext.NotificationDatabase.CreateNotificationFromCode(
                            "dornenor.notifications.shipping.notOwned", user.Step,
                            NotificationParams.EmptyParams, false);
                        playerLogic.ShowNotification(notification);
                        return;
                    }
                }

                base.Interact(user, facade, main, alt);
            }
        }

        public void Unclaim() {
            Owner = UnclaimedOwner;
            OwnerName = "";
        }

        public override void PostUpdate(Timestep timestep, EntityUniverseFacade universe) {

		    // A finished box with a set linger time that is being looked at is revived. This skips
		    // the removal below unless the tile check marks it done again.
		    if (Done 
                && IsBeingLookedAt() 
                && !_linger.IsNull()
            ) {
		        Done = false;
		    }


			// Auto-claim runs once. An unclaimed box whose recorded placer still exists, has no
			// registered box and is a player becomes that player's, and the box is registered to
			// them.
			if (_firstUpdate) {
			    _firstUpdate = false;

			    PlayerEntityLogic owner = null;

                if (Owner == UnclaimedOwner) {
                    if (!_placedBy.IsNull()) {
                        Entity placedBy;
                        if (universe.TryGetEntity(_placedBy, out placedBy)) {
                            if (!universe.HasRegisteredShippingBox(placedBy)) {
                                owner = placedBy.PlayerEntityLogic;
                                if (owner != null) universe.RegisterShippingBox(Entity, placedBy);
                            }
                        }
                    }
                }

                if (owner != null) {
                    Owner = owner.Uid();
                    OwnerName = owner.DisplayName();
                }
			}


			Tile tile;
			if (universe.ReadTile(Location, TileAccessFlags.None, ChunkFetchKind.LivingWorld, EntityId.NullEntityId, out tile)) {
                Vector3F offset;
                universe.TileOffset(tile, Location, TileAccessFlags.None, ChunkFetchKind.LivingWorld, EntityId.NullEntityId, out offset);
                BottomCentre = _configuration.TileCenterBottom(Location, Variant) + offset.ToVector3D();

                // A changed tile finishes the box, resets its linger time and stores the state.
                if (tile.Configuration != _configuration) {
				    Done = true;
					_linger = default(Timestep);
				    NeedsStore();
				}
			}

		    if (Done) {
		        // Removal waits until timestep minus _linger reaches
		        // Constants.TileStateCleanupLinger. Until then the box stays and can be revived by
		        // looking at it.
		        if (!(timestep - _linger < Constants.TileStateCleanupLinger)) {
		            var random = GameContext.RandomSource;
		            // Inbox cash is converted to currency item stacks, each thrown upward from the
		            // inbox dock with random sideways jitter.
		            foreach (var item in Currency.ConvertAmount(InboxCash)) {
		                ItemEntityBuilder.SpawnDroppedItem(Entity, universe, item, GetInboxDock().GetWorldPosition(),
		                    Entity.Physics.Velocity + new Vector3D(random.Next(-2, 2), 5f, random.Next(-2, 2)), Vector3D.Zero,
		                    SpawnDroppedFlags.SpawnJitter, -1, 0.0);
		            }

		            if (InboxItemCount > 0) {
		                for (var i = 0; i < InboxItemCount; i++) {
		                    // Only the first InboxItemCount slots are dropped, and slots holding
		                    // the null item are skipped.
		                    if (InboxItems[i].Item != Item.NullItem)
		                        ItemEntityBuilder.SpawnDroppedItem(Entity, universe, InboxItems[i],
		                            GetInboxDock().GetWorldPosition(),
		                            Entity.Physics.Velocity + new Vector3D(random.Next(-2, 2), 5f, random.Next(-2, 2)),
		                            Vector3D.Zero, SpawnDroppedFlags.SpawnJitter, -1, 0.0);
		                }
		            }

		            universe.RemoveShippingBox(Owner, Entity.Id);
		            universe.RemoveEntity(Entity.Id);
		        }
		    }

            if (_prevLookedAt != _lookedAt) {
			    NeedsStore();
			}
		}

		public override void NotifyPlacedBy(Entity entity) {
			_placedBy = entity.Id;
		}

        public bool IsInboxEmpty() {
			// Empty means no positive cash and no counted items. In that case the cursor uses the
			// plain colour and the interact verb is hidden.
			return InboxCash <= 0 && !(InboxItemCount > 0);
        }

        public override Vector3F InteractCursorColour() {
            return IsInboxEmpty() ? Constants.CursorColor : Constants.InteractCursorColour;
        }

        public override bool SuppressInteractVerb(Entity interacter) {
            return IsInboxEmpty();
        }
	}
}
