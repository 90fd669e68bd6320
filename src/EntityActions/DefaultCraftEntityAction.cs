/*
 * Swings the dock-item animation and crafts once at the player's nearest dock when the action
 * starts. The swing's hit step does nothing. The active item is passed as a CraftItem and becomes
 * null when it is some other kind of item.
 */
using Dornenor.Items;
using Dornenor.Items.Harvesting;
using Dornenor.Logic;
using Dornenor.Particles;
using Dornenor.TileStates;
using Dornenor.TileStates.Docks;
using Dornenor.Tiles;

namespace Dornenor.EntityActions {
	internal sealed class DefaultCraftEntityAction : SwingEntityActionDriver {
		public DefaultCraftEntityAction() : base(KindCode(), "dornenor.emote.DockItem") {}

		public static string KindCode() {
			return "dornenor.entityAction.DefaultCraftAction";
		}

		public override void Start(Entity entity, EntityUniverseFacade facade) {
			base.Start(entity, facade);
			var playerLogic = entity.PlayerEntityLogic;
			var site = playerLogic.GetNearestDock(facade);
			if (site != null) {
				site.Craft(entity.Inventory.ActiveItem().Item as CraftItem, entity, facade);
			}
		}

		/// <summary>
		/// Left empty because the craft happens in Start, not on the hit.
		/// </summary>
		protected override void InnerHit(Entity entity, EntityUniverseFacade facade, int charge) {}
	}
}
