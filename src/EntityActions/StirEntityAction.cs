/*
 * Runs a stirring action at a dock whose definition names this action as its craft action. Start
 * crafts with the active item, shows a spoon in the player's hand and starts the stirring effect
 * on the dock's craft effect site. It also stores the dock's entity id and a loop counter in
 * action cookies. Loop rechecks that the player still targets the same dock and ends after a fixed
 * number of loops, while End and OnCancel remove the spoon override.
 */
using Plukit.Base;
using Dornenor.Core;
using Dornenor.Effects;
using Dornenor.Logic;
using Dornenor.Player;
using Dornenor.Tiles;
using Dornenor.TileStates.Docks;

namespace Dornenor.EntityActions {
	internal sealed class StirEntityAction : EntityActionDriver {
		public StirEntityAction() {
			RegisterState("Begin", Begin);
			RegisterState("Loop", Loop);
			RegisterState("End", End);
		}

		public void Begin(Entity entity, EntityUniverseFacade facade) {
			RunAnimation(entity, "dornenor.emote.Stir.loop", "Loop");
		}

		/// <summary>
		/// Returns true only if the entity is a player who is looking at a tile, has a nearest dock
		/// and a selected reaction, and that dock's craft action is this kind. outSite may be set
		/// even when the result is false.
		/// </summary>
		private bool GetSite(Entity entity, EntityUniverseFacade facade, out DockTileStateEntityLogic outSite) {
			outSite = null;
			Vector3I location, adjacent;
			var player = entity.PlayerEntityLogic;
			if (player == null)
				return false;
			if (!player.ItemFacade.LookingAtTile(out location, out adjacent)) {
				return false;
			}
			if ((outSite = player.GetNearestDock(facade)) == null) {
				return false;
			}
			if (player.SelectedReaction == null || outSite.GetTileConfig().DockDefinition.CraftAction != KindCode()) {
				return false;
			}

			return true;
		}

		private void StopEffect(Entity entity, EntityUniverseFacade facade, DockTileStateEntityLogic dtsel) {
			DockSite site;
			if (dtsel == null) {
				Entity e;
				// With no dock passed in, the dock stored in the stirDock cookie is used instead.
				// A missing cookie, entity, dock or site makes the method return quietly.
				long id = entity.PlayerEntityLogic.ActionFacade.GetActionCookie("stirDock", EntityId.NullEntityId.Id);
				if (id == EntityId.NullEntityId.Id)
					return;
				if (!facade.TryGetEntity((EntityId)id, out e))
					return;
				dtsel = e.DockTileStateEntityLogic;
				if (dtsel == null)
					return;
			}
			site = dtsel.GetSite(dtsel.GetTileConfig().DockDefinition.CraftEffectSite);
			if (site == null)
				return;
			site.EffectQueue.Stop("dornenor.effect.cooking.Stiring");
		}

		public void Loop(Entity entity, EntityUniverseFacade facade) {
			DockTileStateEntityLogic site;
			if (!GetSite(entity, facade, out site)) {
				StopEffect(entity, facade, null);
				Cancel(entity);
				return;
			}
			long id = entity.Logic.ActionFacade.GetActionCookie("stirDock", EntityId.NullEntityId.Id);
			// Targeting a different dock than the stored stirDock cancels the action.
			if (site.Entity.Id != (EntityId)id) {
				Cancel(entity);
				return;
			}

			// Start sets the counter to 0. The first Loop raises it to 1 and plays another loop.
			// The second raises it to 2, which exceeds 1, so the end animation plays and the
			// effect stops.
			long loops = entity.PlayerEntityLogic.ActionFacade.GetActionCookie("stirLoops", 2L);
			loops++;
			if (loops > 1) {
				RunAnimation(entity, "dornenor.emote.Stir.end", "End");
				site.GetSite(site.GetTileConfig().DockDefinition.CraftEffectSite).EffectQueue.Stop("dornenor.effect.cooking.Stiring");
			}
			else {
				entity.PlayerEntityLogic.ActionFacade.SetActionCookie("stirLoops", loops);
				RunAnimation(entity, "dornenor.emote.Stir.loop", "Loop");
			}
		}

		public void End(Entity entity, EntityUniverseFacade facade) {
			entity.Logic.ActionFacade.NoNextAction();
			OnCancel(entity);
		}

		protected override void OnCancel(Entity entity) {
			base.OnCancel(entity);
			entity.Inventory.OverrideRenderItem(Items.Item.NullItem);
		}

		public override string Kind() {
			return KindCode();
		}

		public static string KindCode() {
			return "dornenor.entityAction.Stir";
		}

		public override void Start(Entity entity, EntityUniverseFacade facade) {
			DockTileStateEntityLogic site;
			var player = entity.PlayerEntityLogic;

			if (!GetSite(entity, facade, out site)) {
				Cancel(entity);
				entity.Logic.ActionFacade.NoNextAction();
			}
			else {
				if (site != null) {
					site.Craft((entity.Inventory.ActiveItem().Item as Items.CraftItem), entity, facade);
				}

				// The spawn blob is freed right after the spoon item is made. OnCancel later swaps
				// the render override back to the null item.
				Blob b = BlobAllocator.Blob(true);
				b.SetString("kind", "dornenor.item.CraftItem");
				b.SetString("code", "dornenor.item.crafting.Spoon");
				entity.Inventory.OverrideRenderItem(GameContext.ItemDatabase.SpawnItem(b, null));
				Blob.Deallocate(ref b);

				TileConfiguration tileConfig;
				if (site == null) {
					Cancel(entity);
					entity.PlayerEntityLogic.NoNextAction();
				}
				else if ((tileConfig = site.GetTileConfig()) == null) {
					Cancel(entity);
					entity.PlayerEntityLogic.NoNextAction();
				}
				else {
					site.GetSite(site.GetTileConfig().DockDefinition.CraftEffectSite).EffectQueue.Start(new EffectTrigger("dornenor.effect.cooking.Stiring"));
					entity.PlayerEntityLogic.ActionFacade.SetActionCookie("stirLoops", 0L);
					entity.Logic.ActionFacade.SetActionCookie("stirDock", site.Entity.Id.Id);
					RunAnimation(entity, "dornenor.emote.Stir.begin", "Begin");
				}
			}
		}
	}
}
