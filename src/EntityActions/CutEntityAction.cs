/*
 * Repeatedly cuts food at a dock while the player holds the alternate button, showing a knife in
 * the player's hand. Start checks the conditions through GetSite and records the dock's id in the
 * "cutDock" cookie. Begin then hands over to Loop, which crafts once per pass. LoopUpdate leaves
 * through "End" when the conditions stop holding. OnCancel removes the knife override on both the
 * end and the cancel paths.
 */
using Plukit.Base;
using Dornenor.Items;
using Dornenor.Logic;
using Dornenor.Rendering;
using Dornenor.TileStates.Docks;

namespace Dornenor.EntityActions {
	internal sealed class CutEntityAction : EntityActionDriver {
		public CutEntityAction() {
			RegisterState("Begin", Begin, true);
			RegisterState("Loop", Loop, true, LoopUpdate);
			RegisterState("End", End, true);
		}

		public void Begin(Entity entity, EntityUniverseFacade facade) {
			RunAnimation(entity, "dornenor.emote.CutFood.loop", "Loop");
		}

		/// <summary>
		/// Succeeds only when all of these hold: the player holds Alt without Main, is looking at a
		/// tile, has a nearest dock and a selected reaction, and that dock's craft action is this
		/// action's kind.
		/// </summary>
		private bool GetSite(Entity entity, EntityUniverseFacade facade, out DockTileStateEntityLogic outSite) {
			outSite = null;
			Vector3I hitTileLocation;
			Vector3I hitTile;
			var playerLogic = entity.PlayerEntityLogic;

			if (playerLogic == null) {
				return false;
			}

			if (!entity.Controller.ControlState(ControlAxis.Alt).Down || entity.Controller.ControlState(ControlAxis.Main).Down) {
				return false;
			}

			if (!playerLogic.ItemFacade.LookingAtTile(out hitTileLocation, out hitTile)) {
				return false;
			}

			outSite = playerLogic.GetNearestDock(facade);
			if (outSite == null) {
				return false;
			}

			if(playerLogic.SelectedReaction == null || outSite.GetTileConfig().DockDefinition.CraftAction != KindCode()) {
				return false;
			}
			
			return true;
		}

		public void LoopUpdate(Entity entity, EntityUniverseFacade facade) {
			DockTileStateEntityLogic site;
			if (!GetSite(entity, facade, out site)) {
				RunAnimation(entity, "dornenor.emote.CutFood.end", "End");
			}
		}

		public void Loop(Entity entity, EntityUniverseFacade facade) {
			DockTileStateEntityLogic site;
			// The result is ignored on purpose; only the null site is tested, so Loop keeps going
			// even if a button condition changed, which LoopUpdate handles.
			GetSite(entity, facade, out site);
			if (site == null) {
				Cancel(entity);
				return;
			}
			
			var cutSiteId = entity.Logic.ActionFacade.GetActionCookie("cutDock", EntityId.NullEntityId.Id);
			// Cancels if the nearest dock is no longer the one recorded at Start, for example
			// after the player has moved to another dock.
			if (site.Entity.Id.Id != cutSiteId) {
				Cancel(entity);
				return;
			}

			var stack = entity.Inventory.ActiveItem();
			// One craft per loop pass, using the real active item rather than the knife shown in
			// its place.
			site.Craft(stack.Item, entity, facade);

			RunAnimation(entity, "dornenor.emote.CutFood.loop", "Loop");
		}

		public void End(Entity entity, EntityUniverseFacade facade) {
			entity.Logic.ActionFacade.NoNextAction();
			OnCancel(entity);
		}

		protected override void OnCancel(Entity entity) {
			base.OnCancel(entity);
			entity.Inventory.OverrideRenderItem(Item.NullItem);
		}

		public override string Kind() {
			return KindCode();
		}

		public static string KindCode() {
			return "dornenor.entityAction.CutFood";
		}

		public override void Start(Entity entity, EntityUniverseFacade facade) {
			DockTileStateEntityLogic site;
			if (!GetSite(entity, facade, out site)) {
				OnCancel(entity);
				return;
			}
			
			// Builds a knife item only to render it in the player's hand. The blob is freed right
			// after the item is spawned.
			var blob = BlobAllocator.Blob(true);
			blob.SetString("kind", "dornenor.item.CraftItem");
			blob.SetString("code", "dornenor.item.crafting.Knife");
			entity.Inventory.OverrideRenderItem(GameContext.ItemDatabase.SpawnItem(blob, null));
			Blob.Deallocate(ref blob);
			
			entity.Logic.ActionFacade.SetActionCookie("cutDock", site.Entity.Id.Id);
			RunAnimation(entity, "dornenor.emote.CutFood.begin", "Begin");
		}

	}
}
