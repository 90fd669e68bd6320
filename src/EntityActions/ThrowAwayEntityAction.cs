/*
 * Swing action whose hit replaces one held craft item with a copy emptied of any contained items
 * and plays a placing sound. If the held item is anything else, the hit does nothing except clear
 * the next action.
 */
using Dornenor.Effects;
using Dornenor.Items;
using Dornenor.Logic;
using Dornenor.Player;

namespace Dornenor.EntityActions {
	internal sealed class ThrowAwayEntityAction : SwingEntityActionDriver {
		public ThrowAwayEntityAction() : base(KindCode(), "dornenor.emote.DockItem") {

		}

		public static string KindCode() {
			return "dornenor.entityAction.ThrowAwayAction";
		}

		protected override void InnerHit(Entity entity, EntityUniverseFacade facade, int charge) {
			ItemStack item = entity.Inventory.ActiveItem();
            CraftItem craftItem = item.Item as CraftItem;
			if (craftItem == null) {
            	entity.Logic.ActionFacade.NoNextAction();
				return;
			}
			BaseEffects.PlaySound(entity, "dornenor.sounds.place.Plant", -1d);
			PlayerEntityLogic player = entity.PlayerEntityLogic;
			// The base Hit still plays the end animation after this method returns.
			CraftItem newItem = craftItem.CopyWithoutAnyContainingItems();
			player.ItemFacade.ConsumeOneActiveItemAndProduceItem(new ItemStack(newItem, 1), facade);

			entity.Logic.ActionFacade.NoNextAction();
		}
	}
}
