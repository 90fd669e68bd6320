/*
 * Plays the begin half of the use-object animation, then in Do uses the looked-at tile through
 * IUseObjectEntityCallback before playing the end half. Unlike UseItemEntityAction, the
 * interaction waits until the begin animation hands over to Do, and only tiles are handled.
 */
using Plukit.Base;
using Dornenor.Items;
using Dornenor.Logic;
using Dornenor.TileStates;

namespace Dornenor.EntityActions {
	internal sealed class UseObjectEntityAction : EntityActionDriver {
		
		public UseObjectEntityAction() {
			RegisterState("Do", Do, true);
			RegisterState("End", End, true);
		}
		
		public new static string KindCode() {
			return "dornenor.entityAction.UseObject";
		}
		
		public override string Kind() {
			return KindCode();
		}
		
		public override void Start(Entity entity, EntityUniverseFacade facade) {
			RunAnimation(entity, "dornenor.emote.UseObject.begin", "Do");
		}
		
		public void Do(Entity entity, EntityUniverseFacade facade) {
			Vector3I target;
			Vector3I head;
			// Nothing is used when no tile is targeted or its state logic lacks the callback, but
			// the end animation still runs.
			if(entity.Logic.ItemFacade.LookingAtTile(out target, out head)) {
				TileStateEntityLogic tileStateEntity;
				if(facade.TryFetchTileStateEntityLogic(target, TileAccessFlags.None, ChunkFetchKind.PlayerAction, EntityId.NullEntityId, out tileStateEntity)) {
					var useObjectEntityCallback = tileStateEntity as IUseObjectEntityCallback;
					if(useObjectEntityCallback != null) {
						useObjectEntityCallback.UseObject(entity, facade, target);
					}
				}
			}
			RunAnimation(entity, "dornenor.emote.UseObject.end", "End");
		}
		
		public void End(Entity entity, EntityUniverseFacade facade) {
			entity.Logic.ActionFacade.NoNextAction();
		}
	}
}
