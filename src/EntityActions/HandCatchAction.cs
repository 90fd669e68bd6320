/*
 * Plays an item-undock animation. At its Hit point it makes a catchable tile state that the player
 * looks at get caught, then finishes the action once the end animation completes.
 */
using Plukit.Base;
using Dornenor.Items;
using Dornenor.Logic;
using Dornenor.TileStates;

namespace Dornenor.EntityActions
{
	internal sealed class HandCatchAction : EntityActionDriver
	{
		private readonly string _animationGroup;

		public static string KindCode() {
			return "dornenor.entityAction.HandCatchAction";
		}

		public HandCatchAction() {
			RegisterState("Hit", Hit, true);
			RegisterState("End", End, true);
			_animationGroup = "dornenor.emote.UndockItem";
		}

		public override string Kind() {
			return KindCode();
		}

		public override void Start(Entity entity, EntityUniverseFacade facade) {
			RunAnimation(entity, _animationGroup + ".begin", "Hit");
		}

		public void Hit(Entity entity, EntityUniverseFacade facade) {
			Vector3I tileLocation;
			if (entity.PlayerEntityLogic.LookingAtTileAnchor(facade, out tileLocation)) {
				// Tile states that aren't CatchableTileStateEntityLogic are ignored. The end
				// animation plays whether or not anything was caught.
				var dirtLogic = facade.FetchTileStateEntityLogic(tileLocation, TileAccessFlags.None, ChunkFetchKind.PlayerAction, EntityId.NullEntityId) as CatchableTileStateEntityLogic;
				if (dirtLogic != null) {
					dirtLogic.GetCaught(entity, facade);
				}
			}
			RunAnimation(entity, _animationGroup + ".end", "End");
		}

		public void End(Entity entity, EntityUniverseFacade facade) {
			// OnCancel runs before the next action is cleared, the reverse of the order used in
			// some sibling actions.
			OnCancel(entity);
			entity.Logic.ActionFacade.NoNextAction();
		}
	}
}
