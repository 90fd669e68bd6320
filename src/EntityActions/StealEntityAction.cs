/*
 * Offers a steal prompt when the player is looking at a lootable tile. Start runs its checks in
 * order: the targeted tile, then its tile state logic, then the lootable type. It cancels with an
 * early return at the first failure. On success it sends the lootable's entity id to the prompt
 * effect and plays the use animation, whose end step leads through Do to End.
 */
using System;
using Plukit.Base;
using Dornenor.Effects;
using Dornenor.Items;
using Dornenor.Logic;
using Dornenor.TileStates;
using String = System.String;

namespace Dornenor.EntityActions
{
	sealed class StealEntityAction : EntityActionDriver
	{
		public StealEntityAction()
		{
			RegisterState("Do", Do, true, null, false);
			RegisterState("End", End, true, null, false);
		}

		public static String KindCode()
		{
			return "dornenor.entityAction.Steal";
		}

		public override String Kind()
		{
			return KindCode();
		}

		public override void Start(Entity entity, EntityUniverseFacade facade)
		{
			Vector3I location;
			Vector3I faceLocation;
			TileStateEntityLogic tileStateEntityLogic;
			if (!entity.Logic.ItemFacade.LookingAtTile(out location, out faceLocation)) { Cancel(entity); return; }
			if (!facade.TryFetchTileStateEntityLogic(location, TileAccessFlags.None, ChunkFetchKind.PlayerAction, EntityId.NullEntityId, out tileStateEntityLogic)) { Cancel(entity); return; }
			if (tileStateEntityLogic as LootableTileStateEntityLogic == null) { Cancel(entity); return; }
			var blob = BlobAllocator.Blob(true);
			// The prompt is given the tile state's entity id, not a position, so it identifies
			// that specific lootable.
			blob.SetLong("lootableId", tileStateEntityLogic.Entity.Id.Id);
			entity.Effects.Trigger(ShowStealPromptEffectBuilder.BuildTrigger(blob));
			RunAnimation(entity, "dornenor.emote.UseObject.begin", "Do");
		}

		public void Do(Entity entity, EntityUniverseFacade facade)
		{
			RunAnimation(entity, "dornenor.emote.UseObject.end", "End");
		}

		public void End(Entity entity, EntityUniverseFacade facade)
		{
			End(entity);
		}

		private void End(Entity entity)
		{
			entity.Logic.ActionFacade.NoNextAction();
			OnCancel(entity);
		}
	}
}
