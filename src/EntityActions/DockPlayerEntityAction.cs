/*
 * Base class for actions that keep a player docked at a site on a tile. It stores the dock tile
 * position, the site name and a return position as action cookies on the entity, so that later
 * states and subclasses can read them back. Teleport moves the player to the saved position, and
 * UndockFromSeat releases the named site on the tile's dock tile-state logic. Subclasses supply
 * CancelDocked, and every such action reports that it locks the player's position.
 */
using Dornenor.Logic;
using Dornenor.TileStates.Docks;

namespace Dornenor.EntityActions {
	internal abstract class DockPlayerEntityAction : EntityActionDriver {
		internal abstract void CancelDocked(Entity entity, EntityUniverseFacade facade);

		internal virtual bool AllowDifferentDockAction() {
			return false;
		}

		/// <summary>
		/// The saved coordinates are the ones Teleport reads back; if they were never set, Teleport
		/// falls back to 0.0 on each axis.
		/// </summary>
		protected virtual void SetTeleportPosition(Entity entity, Plukit.Base.Vector3D position) {
			entity.Logic.ActionFacade.SetActionCookie("lastX", position.X);
			entity.Logic.ActionFacade.SetActionCookie("lastY", position.Y);
			entity.Logic.ActionFacade.SetActionCookie("lastZ", position.Z);
		}

		/// <summary>
		/// Each coordinate is read with a long default of 0 and cast to int, so an unset position
		/// comes back as (0, 0, 0).
		/// </summary>
		public virtual Plukit.Base.Vector3I GetTilePos(Entity entity) {
			return new Plukit.Base.Vector3I(
				(int)entity.Logic.ActionFacade.GetActionCookie("tilePosX", 0L),
				(int)entity.Logic.ActionFacade.GetActionCookie("tilePosY", 0L),
				(int)entity.Logic.ActionFacade.GetActionCookie("tilePosZ", 0L));
		}

		public virtual void SetTilePos(
			Entity entity, Plukit.Base.Vector3I position) {
			entity.Logic.ActionFacade.SetActionCookie("tilePosX", position.X);
			entity.Logic.ActionFacade.SetActionCookie("tilePosY", position.Y);
			entity.Logic.ActionFacade.SetActionCookie("tilePosZ", position.Z);
		}

		public virtual void SetDockSite(Entity entity, string site) {
			entity.Logic.ActionFacade.SetActionCookie("dockSite", site);
		}

		public virtual string GetDockSite(Entity entity) {
			// Returns an empty string when no dock site has been stored.
			return entity.Logic.ActionFacade.GetActionCookie("dockSite", "");
		}

		protected void UndockFromSeat(
			EntityUniverseFacade facade, Plukit.Base.Vector3I tilePos, string dockSite) {
			var tsEntity = facade.FetchTileStateEntityLogic(
				tilePos, Dornenor.Items.TileAccessFlags.None,
				ChunkFetchKind.PlayerAction, EntityId.NullEntityId) as DockTileStateEntityLogic;

			// Nothing happens if the tile has no dock tile-state logic (the cast gives null) or if
			// the site name is not found on it.
			if (tsEntity != null) {
				DockSite site;
				if (tsEntity.TryGetSite(dockSite, out site)) {
					site.UnDockPlayer(false);
				}
			}
		}

		protected virtual void Teleport(
			Entity entity, EntityUniverseFacade facade,
			Plukit.Base.Vector3I tilePos, string dockSite) {
			// The base version ignores tilePos and dockSite and uses only the position saved by
			// SetTeleportPosition.
			entity.Physics.Teleport(new Plukit.Base.Vector3D(
				entity.Logic.ActionFacade.GetActionCookie("lastX", 0.0),
				entity.Logic.ActionFacade.GetActionCookie("lastY", 0.0),
				entity.Logic.ActionFacade.GetActionCookie("lastZ", 0.0)));
		}

		public override bool LocksPlayerPosition() {
			return true;
		}

		public virtual void ForceCancel(Entity entity) {
			OnCancel(entity);
			entity.Logic.ActionFacade.NoNextAction();
			// Cancels the action, clears any queued next action, and then stops the emote that is
			// playing.
			Dornenor.Effects.BaseEffects.CancelEmote(entity);
		}
	}
}
