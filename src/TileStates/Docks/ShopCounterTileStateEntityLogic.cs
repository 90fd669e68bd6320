/*
 * Logic for a shop counter. Each dock site is a MerchantBuyFromSite that starts with sell mode
 * off, and the counter switches all sites together. Activate and Deactivate only set flags. Update
 * acts on those flags by exploding or emptying sites, toggling sell mode and restocking from the
 * loot pool, and it stores when the activated state changes. Once per day phase the counter checks
 * that its totem owner still exists and deactivates itself otherwise.
 */
using System.Collections.Generic;
using Plukit.Base;
using Dornenor.Behavior;
using Dornenor.Core;
using Dornenor.Docks;
using Dornenor.Items;
using Dornenor.Logic;
using Dornenor.Sky;
using Dornenor.Tiles;
using Dornenor.Treasures;

namespace Dornenor.TileStates.Docks
{
    public sealed class ShopCounterTileStateEntityLogic : DockTileStateEntityLogic, ITotemRegistration
    {
        /// <summary>
        /// Treasure pool code. When it is empty, activation does not restock, and
        /// MerchantBuyFromSite.TryUndock skips the totem gate checks.
        /// </summary>
        private string _loot = "";
        /// <summary>
        /// Built with day -1 here. Update rebuilds it from the live day/night cycle the first time
        /// its PreviousDay reads -1.
        /// </summary>
        private PhaseGate _checkOwnershipGate;

        /// <summary>
        /// Pending activation, applied and cleared by the next Update.
        /// </summary>
        private bool _activate;
        /// <summary>
        /// True when the counter was constructed already activated. The next activation then skips
        /// exploding the sites, so their docked items stay.
        /// </summary>
        private bool _selfActivated;

        /// <summary>
        /// Pending deactivation, applied and cleared by the next Update. It is skipped while an
        /// activation is pending.
        /// </summary>
        private bool _deactivate;

        /// <summary>
        /// Current state. It drives RenderBillboards and UndockVerb.
        /// </summary>
        private bool _isActivated;

        private bool _firstRun = true;

        /// <summary>
        /// Totem that claimed this counter. While it is set, DropItemsInStorageBlob drops nothing.
        /// </summary>
        private EntityId _totemOwner = EntityId.NullEntityId;

        public ShopCounterTileStateEntityLogic(Entity entity)
			: base(entity)
        {
            this.RenderBillboards = false;
            this._checkOwnershipGate = new PhaseGate(-1, Constants.TransitionPhase);
        }

        protected override void InnerStore()
        {
            this._blob.SetBool("firstRun", _firstRun);
            this._blob.SetBool("activated", this._isActivated);
        }

        /// <summary>
        /// Reads back the two flags that InnerStore writes, then runs the base restore.
        /// </summary>
        public override void Restore()
        {
            _firstRun = this._blob.GetBool("firstRun");
            this._isActivated = this._blob.GetBool("activated");
            base.Restore();
        }

        protected override void AddSite(DockSiteConfiguration site)
        {
            // Every site is a MerchantBuyFromSite created with sell mode off, and its DockSiteId
            // index is its position in the list.
            this._dockSites.Add(new MerchantBuyFromSite(Entity, new DockSiteId(Entity.Id, this._dockSites.Count), site, false));
        }

        /// <summary>
        /// An "activated" argument switches the counter on at once. "filled" marks stock already
        /// present; when it is false, a pending activation is queued so that Update restocks.
        /// </summary>
        public override void Construct(Blob arguments, EntityUniverseFacade entityUniverseFacade)
        {
            //if the counter is activated then we activate it straight away.
            if (arguments.GetBool("activated", false))
            {
                if (!arguments.GetBool("filled", false))
                    this._activate = true;
                this._selfActivated = true;
                this._isActivated = true;
            }

            base.Construct(arguments, entityUniverseFacade);

            //if its activated then activate the the dock sites.
            if (this._isActivated)
            {
                foreach (DockSite site in this._dockSites)
                {
                    // Every site comes from AddSite, which only creates MerchantBuyFromSite
                    // instances.
                    MerchantBuyFromSite msite = site as MerchantBuyFromSite;
                    msite.ToggleSellMode(true);
                    this.RenderBillboards = false;
                }
            }
            else
            {
                this.RenderBillboards = true;
            }
        }

        public override void StorePersistenceData(Blob data)
        {
            Blob constructData = data.FetchBlob("constructData");
            constructData.SetBool("activated", this._isActivated);
            // "filled" is true only when the counter is activated and no activation is pending.
            // For example, an activated counter that already restocked writes filled = true and is
            // rebuilt without restocking.
            constructData.SetBool("filled", this._isActivated && !this._activate);
            data.SetBool("activate", this._activate);
            data.SetBool("deactivate", this._deactivate);
            data.SetBool("selfActivated", this._selfActivated);
            data.SetLong("totemOwner", this._totemOwner.Id);
            data.SetString("loot", this._loot);
            base.StorePersistenceData(data);
        }

        public override void RestoreFromPersistedData(Blob data, EntityUniverseFacade facade)
        {
            // When no totem owner is stored, the counter is unowned.
            this._totemOwner = data.Contains("totemOwner") ? (EntityId)data.GetLong("totemOwner") : EntityId.NullEntityId;
            this._loot = data.GetString("loot", "");
            this._activate = data.GetBool("activate", false);
            this._deactivate = data.GetBool("deactivate", false);
            this._selfActivated = data.GetBool("selfActivated", false);
            base.RestoreFromPersistedData(data, facade);
            // Flags a store so the restored state is written out again.
            this.NeedsStore();
        }

        protected override void DropItemsInStorageBlob(int count, Blob blob, EntityUniverseFacade facade)
        {
            //Items are only dropped when no totem owns this counter.
            if (!this._totemOwner.IsNull())
                return;
            base.DropItemsInStorageBlob(count, blob, facade);
        }

        /// <summary>
        /// The claim succeeds when the counter is unowned or already owned by this same totem. A
        /// second totem is refused.
        /// </summary>
        public bool TryClaimForTotem(Totem totem)
        {
            if (this._totemOwner != EntityId.NullEntityId && this._totemOwner != totem.ID)
                return false;
            this._totemOwner = totem.ID;
            return true;
        }

        public override void Update(Timestep timestep, EntityUniverseFacade universe)
        {
            DayNightCycle dayNightCycle = universe.DayNightCycle();
            if (this._checkOwnershipGate.PreviousDay == -1)
            {
                this._checkOwnershipGate = new PhaseGate(dayNightCycle, Constants.TransitionPhase);
            }
            // Once per day phase, an owned counter whose totem is no longer found in the village
            // loses its owner and queues a deactivation.
            if (this._checkOwnershipGate.CheckAndUpdate(dayNightCycle, true))
            {
                //We check to make sure the totem owner is still alive
                if (this._totemOwner != EntityId.NullEntityId)
                {
                    Totem totem;
                    if (!ServerContext.VillageDirector.Village.TryGetTotem(this._totemOwner, out totem))
                    {
                        this._deactivate = true;
                        this._totemOwner = EntityId.NullEntityId;
                    }
                }
            }
            // Works on a local copy, so NeedsStore is called only when the state actually flips.
            bool activated = this._isActivated;
            if (this._activate)
            {
                this._activate = false;

                foreach (DockSite dockSite in this._dockSites)
                {
                    // When the activation did not come from construction, docked items are
                    // exploded first. Restocking from the loot pool follows.
                    if (!this._selfActivated)
                        dockSite.Explode(Entity, universe);
                    MerchantBuyFromSite msite = dockSite as MerchantBuyFromSite;
                    msite.ToggleSellMode(true);
                    this.RenderBillboards = false;
                }
                this._selfActivated = false;
                activated = true;
                if (!this._loot.IsNullOrEmpty())
                    PopulateShopSites(this._loot, universe);
            }
            else if (this._deactivate)
            {
                // Deactivation turns sell mode off, empties each site without exploding it, and
                // clears the loot, so later purchases are no longer totem-gated.
                this._deactivate = false;
                foreach (DockSite dockSite in this._dockSites)
                {
                    MerchantBuyFromSite msite = dockSite as MerchantBuyFromSite;
                    msite.ToggleSellMode(false);
                    this.RenderBillboards = true;
                    msite.EmptyWithoutExploding(universe);
                }
                activated = false;
                this._loot = "";
            }
            if (this._isActivated != activated)
            {
                this._isActivated = activated;
                this.NeedsStore();
            }
            base.Update(timestep, universe);
        }

        /// <summary>
        /// On the first run of a counter that was not restored, flags one store. It then recomputes
        /// BottomCentre with the tile's offset and removes the entity once the tile at Location no
        /// longer has this configuration. If the tile cannot be read, it returns early.
        /// </summary>
        public override void PostUpdate(Timestep timestep, EntityUniverseFacade universe)
        {
            if (this._firstRun && !Restored)
            {
                this._firstRun = false;
                this.NeedsStore();
            }
            Tile tileAccesor;
            if (!universe.ReadTile(Location, TileAccessFlags.None, ChunkFetchKind.LivingWorld, EntityId.NullEntityId, out tileAccesor))
            {
                return;
            }
            Vector3F offset;
            universe.TileOffset(tileAccesor, Location, TileAccessFlags.None, ChunkFetchKind.LivingWorld, EntityId.NullEntityId, out offset);
            this.BottomCentre = new Vector3D?(this._configuration.TileCenterBottom(this.Location, this.Variant) + offset.ToVector3D());
            if (this._prevLookedAt != this._lookedAt)
            {
                this.NeedsStore();
            }
            if (tileAccesor.Configuration == this._configuration)
            {
                return;
            }
            this.Done = true;
            this._linger = Timestep.Zero;
            universe.RemoveEntity(this.Entity.Id);
        }

        /// <summary>
        /// Empties every site and its ledger, then draws up to one unique stack per site for the
        /// current season. A shortfall is padded with empty stacks and shuffled. For example, 5
        /// sites and 3 stacks leave 2 empty sites at random.
        /// </summary>
        public void PopulateShopSites(string treasurePool, EntityUniverseFacade universe)
        {
            this.ClearInventory(universe);
            Season season = SeasonHelper.FromInt(universe.DayNightCycle().GetSeason());
            int startOffset = 0;
            if (startOffset >= this._dockSites.Count || treasurePool == null)
                return;
            int remainingSites = this._dockSites.Count - startOffset;
            List<ItemStack> stacks = GameContext.TreasureDatabase.SpawnBiasedUnique(treasurePool, remainingSites, season);
            if (stacks.Count < remainingSites)
            {
                while (stacks.Count < remainingSites)
                    stacks.Add(new ItemStack());
                stacks.Shuffle(GameContext.RandomSource);
            }
            int i = 0;
            // Only empty sites take a stack, and i advances once per site filled.
            foreach (DockSite dockSite in this._dockSites)
                if (dockSite.IsEmpty())
                    dockSite.AddToDock(null, stacks[i++]);
        }

        /// <summary>
        /// Sites that are not MerchantBuyFromSite are skipped. Each merchant site is emptied
        /// without exploding, and its sell-back ledger is reset.
        /// </summary>
        public void ClearInventory(EntityUniverseFacade universe)
        {
            foreach (DockSite dockSite in this._dockSites)
            {
                MerchantBuyFromSite merchantSite = dockSite as MerchantBuyFromSite;
                if (merchantSite == null)
                {
                    continue;
                }
                merchantSite.EmptyWithoutExploding(universe);
                merchantSite.ResetBuyback();
            }
        }

        public bool IsActivated()
        {
            return this._isActivated;
        }

        public bool UsesLoot()
        {
            return true;
        }

        /// <summary>
        /// Activation that also sets the loot pool. The parameterless overload keeps the current
        /// pool.
        /// </summary>
        public void Activate(string loot)
        {
            this._activate = true;
            this._loot = loot;
            this.NeedsStore();
        }

        public string GetLoot()
        {
            return this._loot;
        }

        public void Activate()
        {
            this._activate = true;
            this.NeedsStore();
        }

        public void Deactivate()
        {
            this._deactivate = true;
            this.NeedsStore();
        }

        /// <summary>
        /// Always suppresses the interact verb.
        /// </summary>
        public override bool SuppressInteractVerb(Entity interacter)
        {
            return true;
        }

        public override string UndockVerb()
        {
            // While activated, undocking reads as buying.
            return this._isActivated ? "controlHint.verb.Buy" : base.UndockVerb();
        }

    }
}
