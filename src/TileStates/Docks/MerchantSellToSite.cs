/*
 * A dock site that only takes items whose pricing component marks them sellable, and keeps
 * TotalSellPrice in step with the docked stack. Docking and undocking recompute the price through
 * the universe facade, with -1 meaning empty or unpriced. Only the player who docked the stack can
 * take it back. The price is saved and restored along with the base site's blob data.
 */
using Plukit.Base;
using Dornenor.Docks;
using Dornenor.Effects;
using Dornenor.Items.ItemComponents;
using Dornenor.Logic;
using Dornenor.Player;

namespace Dornenor.TileStates.Docks
{
	public sealed class MerchantSellToSite : DockSite
	{
        public int TotalSellPrice { get; private set; }

        public MerchantSellToSite(Entity entity, DockSiteId dockSiteId, DockSiteConfiguration dockInfo) : 
            base(entity, dockSiteId, dockInfo)
        {
            TotalSellPrice = -1;
        }

		public override bool TryDock(Entity user, EntityUniverseFacade facade, ItemStack stack, uint rotation) {
			if (CanDock(stack) <= 0) return false;

			var entry = FindEntry(stack.Item);
			if (entry == null) return false;

			if (!entry.PlaceSoundGroup.IsNullOrEmpty()) {
				BaseEffects.PlaySound(_entity, entry.PlaceSoundGroup);
			}

			if (!entry.EffectTrigger.IsNullOrEmpty()) {
				EffectQueue.Trigger(new EffectTrigger(entry.EffectTrigger));
			}

			AddToDock(user, stack, entry, rotation);

            // The price comes from the stack as it sits after AddToDock, not from the incoming
            // stack.
            var pricing = DockedItem.Stack.Item.GetComponents().GetOrDefault<PricingComponent>();
            // A sellable item with a zero or negative sell price still docks, but its price shows
            // as -1.
            if (pricing == null || !pricing.Sellable || pricing.SellPrice <= 0.0f)
                TotalSellPrice = -1;
            else
                TotalSellPrice = facade.GetItemStackSellPrice(null, DockedItem.Stack);

			return true;
		}

		public override int CanDock(ItemStack stack) {
			var pricing = stack.Item.GetComponents().GetOrDefault<PricingComponent>();
			if (pricing == null || !pricing.Sellable)
				return 0;
			
			return base.CanDock(stack);
		}

		public override bool TryUndock(PlayerEntityLogic player, EntityUniverseFacade facade, int quantity, int mult) {
			if (IsEmpty()) return false; 
			// Any player other than the one who docked the stack gets false, and nothing changes.
			if (DockedItem.DockingEntity != player.PlayerEntity.Id) return false;

			bool undocked = base.TryUndock(player, facade, quantity, mult);

            // The price is recomputed whether or not the base undock succeeded, since a partial
            // take leaves a smaller stack.
            if (IsEmpty())
                TotalSellPrice = -1;
            else
            {
                var pricing = DockedItem.Stack.Item.GetComponents().GetOrDefault<PricingComponent>();
                if (pricing == null || !pricing.Sellable || pricing.SellPrice <= 0.0f)
                    TotalSellPrice = -1;
                else
                    TotalSellPrice = facade.GetItemStackSellPrice(null, DockedItem.Stack);
            }

			// The merchant is notified only after a successful undock by a player who has not yet
			// sold to it.
			if (undocked && !player.HasSoldToMerchant) {
				facade.NotifyMerchant(Behavior.Entities.MerchantNotificationType.Undock, player.PlayerEntity, GetEntity().TileStateEntityLogic.Location);
			}
			return undocked;
		}
        
		public override void EmptyWithoutExploding(EntityUniverseFacade facade) {
			base.EmptyWithoutExploding(facade);
            TotalSellPrice = -1;
		}

		public override void Store(Blob blob) {
			base.Store(blob);
            blob.SetLong("totalSellPrice", TotalSellPrice);
		}

		public override void StorePersistenceData(Blob blob) {
			base.StorePersistenceData(blob);
            blob.SetLong("totalSellPrice", TotalSellPrice);
        }

		public override void Restore(Blob blob) {
			base.Restore(blob);
            // The value is kept as a long in the blob and narrowed back to int, and an empty site
            // always reads as -1.
            TotalSellPrice = (int)blob.GetLong("totalSellPrice");
            if (IsEmpty())
                TotalSellPrice = -1;
		}

		public override bool CanCountToTotems()
		{
			return false;
		}
	}
}
