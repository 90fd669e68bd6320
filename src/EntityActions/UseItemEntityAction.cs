/*
 * Applies the held item to whatever the entity is looking at, then plays a short use animation.
 * Start prefers a tile: the tile's state logic gets the call if it implements
 * IUseItemEntityCallback. Otherwise a looked-at entity's logic is tried the same way. The
 * animation then moves through Do to End, which clears the next action and cancels.
 */
using Plukit.Base;
using Dornenor.Items;
using Dornenor.Logic;
using Dornenor.TileStates;

namespace Dornenor.EntityActions {
	internal sealed class UseItemEntityAction : EntityActionDriver {
		
		public UseItemEntityAction() {
			RegisterState("Do", Do, true);
			RegisterState("End", End, true);
		}
		
		public new static string KindCode() {
			return "dornenor.entityAction.UseItem";
		}
		
		public override string Kind() {
			return KindCode();
		}
		
		public override void Start(Entity entity, EntityUniverseFacade facade) {
			Vector3I target;
			Vector3I head;
			EntityId targetId;
			if(entity.Logic.ItemFacade.LookingAtTile(out target, out head)) {
				TileStateEntityLogic tileStateEntity;
				// Fails when the tile has no state entity; in that case nothing is used, but the
				// animation below still plays.
				if(facade.TryFetchTileStateEntityLogic(target, TileAccessFlags.None, ChunkFetchKind.PlayerAction, EntityId.NullEntityId, out tileStateEntity)) {
					var useItemEntityCallback = tileStateEntity as IUseItemEntityCallback;
					if(useItemEntityCallback != null) {
						useItemEntityCallback.UseItem(entity, facade, target);
					}
				}
			} else if(entity.Logic.ItemFacade.LookingAtEntity(out targetId)) {
				Entity targetEntity;
				if(facade.TryGetEntity(targetId, out targetEntity)) {
					var useItemEntityCallback = targetEntity.Logic as IUseItemEntityCallback;
					if(useItemEntityCallback != null) {
						useItemEntityCallback.UseItem(entity, facade, target);
					}
				}
			}
			// Runs whatever happened above, including when nothing was looked at or nothing
			// implemented the callback.
			RunAnimation(entity, "dornenor.emote.UseObject.begin", "Do");
		}
		
		public void Do(Entity entity, EntityUniverseFacade facade) {
			RunAnimation(entity, "dornenor.emote.UseObject.end", "End");
		}
		
		public void End(Entity entity, EntityUniverseFacade facade) {
			entity.Logic.ActionFacade.NoNextAction();
			OnCancel(entity);
		}
	}
}
