/*
 * Runs a sell box dock whose sites are created as MerchantSellToSite. ProcessTransactions walks
 * every site and totals the sale value for each docking player. Sold items are cleared, and items
 * whose docker is not found are dropped. Each player is then paid once and notified, and the sell
 * effect plays. The verb and the cursor offer selling only while something is docked.
 */
using System;
using System.Collections.Generic;
using Plukit.Base;
using Dornenor.Behavior.Entities;
using Dornenor.Core;
using Dornenor.Docks;
using Dornenor.Effects;
using Dornenor.Entities;
using Dornenor.Items.ItemComponents;
using Dornenor.Logic;
using Dornenor.Notifications;
using Dornenor.Sky;
using Dornenor.Tiles;
using Dornenor.TileStates.Docks;

namespace Dornenor.TileStates
{
    public sealed class MerchantSellBoxTileStateEntityLogic : DockTileStateEntityLogic
    {
        public MerchantSellBoxTileStateEntityLogic(Entity entity)
            : base(entity)
        {
        }

        protected override void AddSite(DockSiteConfiguration site)
        {
            // The site index is the current count, so sites are numbered 0, 1, 2 in the order they
            // are added.
            _dockSites.Add(new MerchantSellToSite(Entity, new DockSiteId(Entity.Id, _dockSites.Count), site));
        }

        public void ProcessTransactions(EntityUniverseFacade facade)
        {
            if (_dockSites.Count <= 0)
            {
                return;
            }

            // Every lookup writes into this variable, so after the loop it holds the result of the
            // last lookup; the merchant notice and the no-value notice use that entity.
            Entity docker = null;
            // Sums sales per player: two sites from one player priced 5 and 7 give a single
            // payment of 12 and a single notification.
            var dockers = new Dictionary<Entity, int>();
            bool foundAPendingTransaction = false;

            foreach (var site in _dockSites)
            {
                if (!site.IsEmpty())
                {
                    if (facade.TryGetEntity(site.DockedItem.DockingEntity, out docker))
                    {
                        if (site is MerchantSellToSite pendingSiteTransaction)
                        {
                            // A negative total, or a zero total on an item without a positive sell
                            // price, skips the rest of the body, including the emptying at the
                            // end, so the item stays docked.
                            if (pendingSiteTransaction.TotalSellPrice < 0)
                            {
                                continue;
                            }

                            if (pendingSiteTransaction.TotalSellPrice == 0)
                            {
                                var pricingComponent = pendingSiteTransaction.DockedItem.Stack.Item
                                    .GetComponents()
                                    .GetOrDefault<PricingComponent>();
                                if (pricingComponent == null || !(pricingComponent.SellPrice > 0.0f))
                                {
                                    continue;
                                }
                            }
                        }
                        
                        if (!dockers.ContainsKey(docker))
                        {
                            dockers[docker] = 0;
                        }

                        // The price comes from the facade for that player and stack, not from
                        // TotalSellPrice.
                        dockers[docker] += facade.GetItemStackSellPrice(docker.PlayerEntityLogic, site.DockedItem.Stack);
                        docker.Achievements.RegisterSellItemProgress(site.DockedItem.Stack);
                        facade.RegisterItemSale(site.DockedItem.Stack);
                        foundAPendingTransaction = true;
                    }
                    else
                    {
                        // When the docker is not found, the item pops out of the box instead of
                        // being sold.
                        ItemEntityBuilder.SpawnDroppedItem(this.Entity, facade, site.DockedItem.Stack,
                            this.Entity.Physics.Position, 
                            this.Entity.Physics.Velocity + new Vector3D(0.0, 10.0, 0.0), default(Vector3D),
                            SpawnDroppedFlags.SpawnJitter);
                    }
                }

                // Empty sites, sold items and dropped items all reach this call.
                site.EmptyWithoutExploding(facade);
            }

            foreach (var docked in dockers)
            {
                docked.Key.Inventory.AdjustMoney(docked.Value, false);
                var notification =
                    GameContext.NotificationDatabase.CreateNotificationFromCode(
                        "dornenor.notifications.merchant.received", docked.Key.Step, NotificationParams.CreateFromInt(docked.Value), false);
                docked.Key.PlayerEntityLogic.ShowNotification(notification);

                docked.Key.PlayerEntityLogic.SetSoldToMerchant();
            }

            // The effect and the merchant notice happen once per call, on the first site, whenever
            // anyone was paid.
            if (dockers.Count > 0)
            {
                this._dockSites.First<DockSite>().EffectQueue.Trigger(new EffectTrigger("dornenor.effect.SellBoxSell"));
                facade.NotifyMerchant(MerchantNotificationType.Sell, docker, Location);
            }

            // Docked items existed but nothing sold, so the last looked-up player is told the
            // items have no value.
            if (!foundAPendingTransaction && docker != null)
            {
                var notification = GameContext.NotificationDatabase.CreateNotificationFromCode("dornenor.notifications.merchant.novalue", docker.Step, default(NotificationParams), false);
                docker.PlayerEntityLogic.ShowNotification(notification);
            }
        }
       
        public override string AltInteractVerb()
        {
            return "controlHint.verb.Sell";
        }

        public override bool SuppressInteractVerb(Entity interacter)
        {
            // The sell verb and the active cursor appear only while at least one item is docked.
            return !HasAnyDockedItems();
        }
        
        public override Vector3F InteractCursorColour()
        {
            return HasAnyDockedItems() ? base.InteractCursorColour() : Constants.CursorColor;
        }
    }
}
