/*
 * Takes a docked item out of the dock site the player is targeting. Start's begin animation leads
 * to Hit, which tries the undock. Hit's end animation then leads to End, which clears the action.
 */
using Dornenor.Core;
using Dornenor.Logic;
using Dornenor.Player;
using Dornenor.TileStates.Docks;

namespace Dornenor.EntityActions {
	internal sealed class UndockEntityAction : EntityActionDriver {
		private readonly string _animationGroup;

		public UndockEntityAction() {
			RegisterState("Hit", Hit);
			RegisterState("End", End);
			_animationGroup = "dornenor.emote.UndockItem";
		}

		public static string KindCode() {
			return "dornenor.entityAction.Undock";
		}

		public override string Kind() {
			return KindCode();
		}

		public override void Start(Entity entity, EntityUniverseFacade facade) {
			RunAnimation(entity, _animationGroup + ".begin", "Hit");
		}

		public void Hit(Entity entity, EntityUniverseFacade facade) {
			PlayerEntityLogic player = entity.PlayerEntityLogic;
			DockSite site;
			if (player.TryGetDockedItemSite(facade, out site)) {
				if (site.CanUndock()) {
					// Sneak changes the amounts passed. At a buy site it raises the last argument
					// from 1 to Constants.MultiBuyCount. Elsewhere it passes 1 instead of the
					// looked-at item's count.
					bool doubleUndock = entity.Controller.ControlState(ControlAxis.Sneak).Down;
					if (site.IsBuySite())
						site.TryUndock(player, facade, player.LookingAtDockedItem().Count, doubleUndock ? Constants.MultiBuyCount : 1);
					else
						site.TryUndock(player, facade, doubleUndock ? 1 : player.LookingAtDockedItem().Count, 1);
				}
			}
			RunAnimation(entity, _animationGroup + ".end", "End");
		}

		public void End(Entity entity, EntityUniverseFacade facade) {
			OnCancel(entity);
			entity.Logic.ActionFacade.NoNextAction();
		}
	}
}
