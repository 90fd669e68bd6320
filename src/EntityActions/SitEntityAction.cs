/*
 * Seats a player in a dock site, such as a chair, and keeps them there until they press Jump or
 * the dock disappears. Start picks the site under the tile cursor. SeatPlayerInDock then locks
 * heading and position and plays the sit-begin animation, which chains Begin into a repeating Loop
 * state paired with LoopUpdate. The tile position and site name stored while seating are read back
 * by LoopUpdate, CancelDockedPlayer and End to find the dock again. End undocks the player, clears
 * the dockSite and dockedAction cookies and teleports the player using the stored tile and site.
 */
using Plukit.Base;
using Dornenor.Core;
using Dornenor.Input;
using Dornenor.Items;
using Dornenor.Logic;
using Dornenor.Notifications;
using Dornenor.Player;
using Dornenor.TileStates;
using Dornenor.TileStates.Docks;

namespace Dornenor.EntityActions {
	internal sealed class SitEntityAction : DockPlayerEntityAction {
		public SitEntityAction() {
			RegisterState("Begin", Begin, false, null, false);
			RegisterState("Loop", Loop, true, LoopUpdate, true);
			RegisterState("End", End, false, null, false);
		}

		internal override bool AllowDifferentDockAction() {
			return true;
		}

		public override void Start(Entity entity, EntityUniverseFacade facade) {
			DockTileStateEntityLogic tileState;
			DockSite site;
			Vector3I location, adjacent;
			bool wasDocked = false;
			bool docking = false;
			// Nothing happens unless the player is looking at a dock site that can accept them.
			if (IsLookingAtSeat(entity, facade, out tileState, out site, out location, out adjacent)) {
				if (entity.PlayerEntityLogic != null) {
					var player = entity.PlayerEntityLogic;
					// A non-empty dockSite cookie means the player is already seated somewhere, so
					// the dock at the stored tile position decides what happens next.
					if (!player.ActionFacade.GetActionCookie("dockSite", "").IsNullOrEmpty()) {
						TileStateEntityLogic t;
						if (facade.TryFetchTileStateEntityLogic(GetTilePos(entity), TileAccessFlags.None, ChunkFetchKind.PlayerAction, EntityId.NullEntityId, out t)) {
							if (t.Entity.DockTileStateEntityLogic != null) {
								// The player is moving between sites of the same dock, so the old
								// site is released first and wasDocked suppresses the hint
								// notification below.
								if (t.Entity.DockTileStateEntityLogic == tileState) {
									var siteName = GetDockSite(entity);
									DockSite temp;
									if (tileState.TryGetSite(siteName, out temp)) {
										temp.UnDockPlayer(true);
										wasDocked = true;
										player.SetActionCookie("dockSite", "");
									}
								}
								else
									docking = true;
							}
						}
					}

					// If the player is already seated in a different dock, the request is dropped
					// and the player stays where they are.
					if (docking) return;

					SeatPlayerInDock(entity, tileState, site, location);
					if (wasDocked) return;

					// This runs only on first-time seating and shows a hint bound to the Jump
					// button, the same control LoopUpdate watches for standing up.
					var config = new NotificationParams(1);
					config.SetGameLogicalButton(0, GameLogicalButton.Jump);

					var newNotification = GameContext.NotificationDatabase
						.CreateNotificationFromCode("dornenor.notifications.getOutOfChair", entity.Step, config, false);

					entity.PlayerEntityLogic.ShowNotification(newNotification);
				}
			}
		}

		public void Begin(Entity entity, EntityUniverseFacade facade) {
			RunAnimation(entity, "dornenor.emote.Sit.loop", "Loop");
		}

		public void LoopUpdate(Entity entity, EntityUniverseFacade facade) {
			// Main and Alt input still reach the held item while the player is seated.
			entity.Inventory.ControlItem(facade,
				entity.Controller.ControlState(ControlAxis.Main),
				entity.Controller.ControlState(ControlAxis.Alt)
				);

			// Jump plays the end animation, and the End state it leads to does the actual
			// undocking.
			if (entity.Controller.ControlState(ControlAxis.Jump).Down) {
				RunAnimation(entity, "dornenor.emote.Sit.end", "End");
			} else {
				// If the stored tile no longer holds a dock, the player is undocked here, before
				// the end animation plays.
				var dock = facade.FetchTileStateEntityLogic(GetTilePos(entity), TileAccessFlags.None, ChunkFetchKind.PlayerAction, EntityId.NullEntityId) as DockTileStateEntityLogic;
				if (dock == null) {
					CancelDockedPlayer(entity, facade);
					RunAnimation(entity, "dornenor.emote.Sit.end", "End");
				}
				else if (!dock.BottomCenterValid()) {
					var player = entity.PlayerEntityLogic;
					DockSite site;
					if (dock.TryGetSite(GetDockSite(entity), out site)) {
						player.SetLockedPosition(site.GetWorldPosition(), true);
					}
				}
			}
		}

		public void Loop(Entity entity, EntityUniverseFacade facade) {
			RunAnimation(entity, "dornenor.emote.Sit.loop", "Loop");
		}

		/// <summary>
		/// Clears the queued next action and the dockedAction cookie that SeatPlayerInDock set.
		/// </summary>
		protected override void OnCancel(Entity entity) {
			base.OnCancel(entity);
			entity.Logic.ActionFacade.NoNextAction();
			entity.Logic.ActionFacade.SetActionCookie("dockedAction", "");
		}

		/// <summary>
		/// Undocks from the site recorded by SeatPlayerInDock and releases the heading and position
		/// locks.
		/// </summary>
		private void CancelDockedPlayer(Entity entity, EntityUniverseFacade facade) {
			var player = entity.PlayerEntityLogic;
			UndockFromSeat(facade, GetTilePos(entity), GetDockSite(entity));
			player.SetLockedHeading(null);
			player.SetLockedPosition(null, false);
			player.SetActionCookie("dockSite", "");
		}

		internal override void CancelDocked(Entity entity, EntityUniverseFacade facade) {
			var player = entity.PlayerEntityLogic;
			CancelDockedPlayer(entity, facade);
			entity.PlayerEntityLogic.HideStickyNotification("dornenor.notifications.getOutOfChair");
			player.SetActionCookie("dockSite", "");
		}

		/// <summary>
		/// Runs after the end animation, in this order: cookie cleanup, undocking and hint removal,
		/// then Teleport with the stored tile position and site name.
		/// </summary>
		public void End(Entity entity, EntityUniverseFacade facade) {
			OnCancel(entity);
			CancelDocked(entity, facade);
			Teleport(entity, facade, GetTilePos(entity), GetDockSite(entity));
		}

		/// <summary>
		/// Does not undock directly; the end animation leads to End, which does.
		/// </summary>
		public override void Cancel(Entity entity) {
			entity.PlayerEntityLogic.HideStickyNotification("dornenor.notifications.getOutOfChair");
			RunAnimation(entity, "dornenor.emote.Sit.end", "End");
		}

		public override string Kind() {
			return KindCode();
		}

		public static string KindCode() {
			return "dornenor.entityAction.Sit";
		}

		/// <summary>
		/// Requires the player to look at a tile and not be locked in a conversation, and the dock
		/// site nearest the cursor hit point must accept a player. On failure tileState and site
		/// are set to null.
		/// </summary>
		private static bool IsLookingAtSeat(Entity entity, EntityUniverseFacade facade, out DockTileStateEntityLogic tileState, out DockSite site, out Vector3I location, out Vector3I adjacent) {
			var player = entity.PlayerEntityLogic;
			if (entity.Logic.ItemFacade.LookingAtTile(out location, out adjacent) && !player.LockedInConversation) {
				tileState = facade.FetchTileStateEntityLogic(location, TileAccessFlags.None, ChunkFetchKind.PlayerAction, EntityId.NullEntityId) as DockTileStateEntityLogic;
				if (tileState != null) {
					site = tileState.GetNearestSite(player.TileCursorHitPoint());
					if (site.CanDockPlayer())
						return true;
				}
			}
			tileState = null;
			site = null;
			return false;
		}

		private void SeatPlayerInDock(Entity entity, DockTileStateEntityLogic tileState, DockSite site, Vector3I location) {
			var player = entity.PlayerEntityLogic;
			site.DockPlayer(entity);
			entity.Logic.ActionFacade.SetActionCookie("dockedAction", Kind());
			// The position is saved before SetLockedPosition moves the player onto the site.
			SetTeleportPosition(entity, entity.Physics.Position);
			// Facing is the tile's rotation plus the site's own Y rotation. For example, a tile at
			// π/2 with a site rotation of 0 faces π/2.
			float directionFacing = tileState.GetRotationInRadians() + site.Rotation.Y;
			player.SetLockedHeading(new Heading(directionFacing, 0.0f));
			player.SetLockedPosition(site.GetWorldPosition(), true);
			RunAnimation(entity, "dornenor.emote.Sit.begin", "Begin");
			entity.Logic.ActionFacade.SetActionCookie("charge", -1L);
			// LoopUpdate, CancelDockedPlayer and End use this tile position and site name to find
			// the dock again.
			SetTilePos(entity, location);
			SetDockSite(entity, site.Config.SiteName);
		}

		public override void ForceCancel(Entity entity) {
			base.ForceCancel(entity);
			entity.PlayerEntityLogic.HideStickyNotification("dornenor.notifications.getOutOfChair");
		}
	}
}
