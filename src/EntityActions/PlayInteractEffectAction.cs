/*
 * Triggers the interact effect configured on the tile being looked at, applying it to that tile's
 * state entity. It then plays a blank use animation and ends. The animation plays even when no
 * tile, tile state or effect is found.
 */
using Plukit.Base;
using Dornenor.Effects;
using Dornenor.Items;
using Dornenor.Logic;
using Dornenor.TileStates;
using Dornenor.Tiles;

namespace Dornenor.EntityActions
{
	internal sealed class PlayInteractEffectAction : EntityActionDriver
	{
		public PlayInteractEffectAction()
		{
			RegisterState("End", End, true);
		}

		public static string KindCode()
		{
			return "dornenor.entityAction.PlayInteractEffectAction";
		}

		public override string Kind()
		{
			return KindCode();
		}

		public override void Start(Entity entity, EntityUniverseFacade facade)
		{
			Vector3I location;
			Vector3I face;
			if (entity.Logic.ItemFacade.LookingAtTile(out location, out face))
			{
				Tile tile;
				// The looked-at position is replaced by the compound tile's core before the tile
				// state is fetched.
				if (facade.FindCompoundTileCore(location, TileAccessFlags.None, ChunkFetchKind.PlayerAction, EntityId.NullEntityId, out location))
				{
					var tileState = facade.FetchTileStateEntityLogic(location, TileAccessFlags.None, ChunkFetchKind.PlayerAction, EntityId.NullEntityId, out tile);
					// Both a tile state and a non-empty InteractEffect are needed; otherwise
					// nothing is triggered.
					if (tileState != null && !tile.Configuration.InteractEffect.IsNullOrEmpty())
					{
						tileState.Entity.Effects.Trigger(new EffectTrigger(tile.Configuration.InteractEffect));
					}
				}
			}
			RunAnimation(entity, "dornenor.emote.UseObject.blank", "End");
		}

		public void End(Entity entity, EntityUniverseFacade facade)
		{
			entity.Logic.ActionFacade.NoNextAction();
			// The next action is cleared first, then OnCancel runs the base cleanup.
			OnCancel(entity);
		}
	}
}
