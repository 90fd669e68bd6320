/*
 * Docks a player into the nearest dock site of the looked-at dock tile and keeps them asleep until
 * Jump is pressed. Start locks the player's heading and position to the site, marks them sleeping,
 * and stores the start day and phase in action cookies. Begin and Loop then replay the sleep
 * animation. LoopUpdate watches for Jump, re-locks the position when needed, ends the action if
 * the dock tile is gone, and clears Sleepy and Exhausted once wake-up time is reached. End
 * undocks, restores the player and calls Teleport with the stored tile and site.
 */
using System;
using Plukit.Base;
using Dornenor.Core;
using Dornenor.Input;
using Dornenor.Items;
using Dornenor.Logic;
using Dornenor.Notifications;
using Dornenor.Player;
using Dornenor.TileStates.Docks;

namespace Dornenor.EntityActions
{
	internal sealed class SleepWithoutHomeEntityAction : DockPlayerEntityAction
	{
		public SleepWithoutHomeEntityAction()
		{
			this.RegisterState("Begin", new Action<Entity, EntityUniverseFacade>(this.Begin), false, null, false);
			this.RegisterState("Loop", new Action<Entity, EntityUniverseFacade>(this.Loop), true, new Action<Entity, EntityUniverseFacade>(this.LoopUpdate), true);
			this.RegisterState("End", new Action<Entity, EntityUniverseFacade>(this.End), false, null, false);
		}

		internal override bool AllowDifferentDockAction()
		{
			return true;
		}

		public override void Start(Entity entity, EntityUniverseFacade facade)
		{
			PlayerEntityLogic player = entity.PlayerEntityLogic;
			Vector3I tile;
			bool warpToNearestBedPressed = false;
			// warpToNearestBedPressed becomes true when the player targets the dock they are
			// already recorded on, and IsDockedSomewhereElse blocks docking when the stored tile
			// belongs to a different dock.
			bool IsDockedSomewhereElse = false;

			if (!player.LockedInConversation && entity.Logic.ItemFacade.LookingAtTile(out tile, out Vector3I facing))
			{
				if (facade.FetchTileStateEntityLogic(tile, TileAccessFlags.None, ChunkFetchKind.PlayerAction, EntityId.NullEntityId) is DockTileStateEntityLogic entityLogic) //get the docked tile
				{
					DockSite bestSite = entityLogic.GetNearestSite(player.TileCursorHitPoint());

					if (bestSite.CanDockPlayer())
					{
						// A non-empty dockSite cookie means an earlier dock is still recorded; its
						// tile is read back through GetTilePos.
						if (!player.ActionFacade.GetActionCookie("dockSite", "").IsNullOrEmpty())
						{
							if (facade.TryFetchTileStateEntityLogic(this.GetTilePos(entity),
								TileAccessFlags.None,
								ChunkFetchKind.PlayerAction,
								EntityId.NullEntityId,
								out Dornenor.TileStates.TileStateEntityLogic previouslyLoggedTile))
							{
								if (previouslyLoggedTile.Entity.DockTileStateEntityLogic != null)
								{
									// On the same dock, the stored site is released and the cookie
									// cleared, and the player then docks at the nearest site below
									// without the get-out-of-bed notice.
									if (previouslyLoggedTile.Entity.DockTileStateEntityLogic == entityLogic)
									{
										string dockSiteName = this.GetDockSite(entity);
										if (entityLogic.TryGetSite(dockSiteName, out DockSite site))
										{
											site.UnDockPlayer(true);
											warpToNearestBedPressed = true;
											player.SetActionCookie("dockSite", "");
										}
									}
									else
									{
										IsDockedSomewhereElse = true;
									}
								}
							}
						}

						// When the player is docked on a different dock, Start returns without
						// docking or playing any animation.
						if (IsDockedSomewhereElse)
						{
							return;
						}

						bestSite.DockPlayer(entity);

						if (!warpToNearestBedPressed)
						{
							NotificationParams notificationParams = new NotificationParams(1);
							notificationParams.SetGameLogicalButton(0, GameLogicalButton.Jump);
							Notification notification = GameContext.NotificationDatabase.CreateNotificationFromCode("dornenor.notifications.getOutOfBed", entity.Step, notificationParams, false);
							player.ShowNotification(notification);
						}

						// Records this kind as the docked action and the current position as the
						// teleport position before the player is locked in place.
						entity.Logic.ActionFacade.SetActionCookie("dockedAction", this.Kind());
						this.SetTeleportPosition(entity, entity.Physics.Position);
						// The heading is the dock's rotation plus the site's Y rotation; for
						// example, 1.5 rad from the dock and 0.5 from the site lock the player
						// facing 2.0 rad.
						float rot = entityLogic.GetRotationInRadians() + bestSite.Rotation.Y;
						player.SetLockedHeading(new Heading(rot, 0f));
						player.SetLockedPosition(new Vector3D?(bestSite.GetWorldPosition()), true);
						player.SupressHeadLooking = true;
						this.RunAnimation(entity, "dornenor.emote.Sleep.begin", "Begin");
						// charge is set to -1, and the stored tile and site name are what
						// LoopUpdate, CancelDocked and End read back.
						entity.Logic.ActionFacade.SetActionCookie("charge", -1L);
						this.SetTilePos(entity, tile);
						this.SetDockSite(entity, bestSite.Config.SiteName);

						// At most one of these notices shows. Stopped time shows the tutorial
						// notice; otherwise the too-early notice shows before sleep time, unless
						// the player just re-docked on the same bed.
						if (facade.IsTimeStopped())
						{
							Notification tutorialNotification = GameContext.NotificationDatabase.CreateNotificationFromCode("dornenor.notifications.cantSleepTutorial", entity.Step, NotificationParams.EmptyParams, false);
							player.ShowNotification(tutorialNotification);
						}
						else if (!facade.DayNightCycle().PastSleepTime() && !warpToNearestBedPressed)
						{
							Notification tooEarlyNotification = GameContext.NotificationDatabase.CreateNotificationFromCode("dornenor.notifications.tooEarlyForSleep", entity.Step, NotificationParams.EmptyParams, false);
							player.ShowNotification(tooEarlyNotification);
						}

						// The start day and phase let CheckIfPlayerSleptAndRemoveStatuses tell
						// whether wake-up time was crossed during this sleep.
						player.SetSleeping(true);
						entity.Logic.ActionFacade.SetActionCookie("startPhase", (double)facade.DayNightCycle().Phase);
						entity.Logic.ActionFacade.SetActionCookie("startDay", (long)facade.DayNightCycle().Day);
						return;
					}
				}
			}
		}

		public void Begin(Entity entity, EntityUniverseFacade facade)
		{
			this.RunAnimation(entity, "dornenor.emote.Sleep.loop", "Loop");
		}

		/// <summary>
		/// Main and Alt are still passed to the inventory on every update while the player is
		/// asleep.
		/// </summary>
		public void LoopUpdate(Entity entity, EntityUniverseFacade facade)
		{
			entity.Inventory.ControlItem(facade, entity.Controller.ControlState(ControlAxis.Main), entity.Controller.ControlState(ControlAxis.Alt));

			// Jump plays the end animation, and the End state then undocks and teleports.
			if (entity.Controller.ControlState(ControlAxis.Jump).Down)
			{
				this.RunAnimation(entity, "dornenor.emote.Sleep.end", "End");
			}
			else
			{
				if (facade.FetchTileStateEntityLogic(this.GetTilePos(entity),
					TileAccessFlags.None,
					ChunkFetchKind.PlayerAction,
					EntityId.NullEntityId) is DockTileStateEntityLogic tileState)
				{
					// If the dock's bottom center is not valid, the player is locked again to the
					// current world position of their stored site.
					if (!tileState.BottomCenterValid())
					{
						PlayerEntityLogic player = entity.PlayerEntityLogic;
						if (tileState.TryGetSite(this.GetDockSite(entity), out DockSite dockSite))
						{
							player.SetLockedPosition(new Vector3D?(dockSite.GetWorldPosition()), true);
						}
					}
				}
				else
				{
					// When the stored tile no longer holds a dock tile state, the player is
					// undocked at once and the end animation plays.
					this.CancelDockedPlayer(entity, facade);
					this.RunAnimation(entity, "dornenor.emote.Sleep.end", "End");
				}

				// The status check runs on every update without Jump, so the statuses can clear
				// while the player is still in bed.
				if (entity.PlayerEntityLogic != null)
				{
					CheckIfPlayerSleptAndRemoveStatuses(entity.PlayerEntityLogic, facade);
				}
			}
		}

		public void Loop(Entity entity, EntityUniverseFacade facade)
		{
			this.RunAnimation(entity, "dornenor.emote.Sleep.loop", "Loop");
		}

		/// <summary>
		/// Besides stopping further states, this clears the dockedAction cookie that Start set.
		/// </summary>
		protected override void OnCancel(Entity entity)
		{
			base.OnCancel(entity);
			entity.Logic.ActionFacade.NoNextAction();
			entity.Logic.ActionFacade.SetActionCookie("dockedAction", "");
		}

		/// <summary>
		/// Undocks from the stored seat and removes every lock that Start placed: the sleeping
		/// flag, heading, position, head-look suppression and the dockSite cookie.
		/// </summary>
		private void CancelDockedPlayer(Entity entity, EntityUniverseFacade facade)
		{
			PlayerEntityLogic player = entity.PlayerEntityLogic;
			this.UndockFromSeat(facade, this.GetTilePos(entity), this.GetDockSite(entity));
			player.SetSleeping(false);
			player.SetLockedHeading(null);
			player.SetLockedPosition(null, false);
			player.SupressHeadLooking = false;
			player.SetActionCookie("dockSite", "");
		}

		/// <summary>
		/// Also hides the sticky get-out-of-bed notice and runs the status check one last time, so
		/// leaving after wake-up time still clears Sleepy and Exhausted.
		/// </summary>
		internal override void CancelDocked(Entity entity, EntityUniverseFacade facade)
		{
			PlayerEntityLogic player = entity.PlayerEntityLogic;
			this.CancelDockedPlayer(entity, facade);
			player.HideStickyNotification("dornenor.notifications.getOutOfBed");
			player.SetActionCookie("dockSite", "");
			CheckIfPlayerSleptAndRemoveStatuses(entity.PlayerEntityLogic, facade);
		}

		/// <summary>
		/// Cancels the state chain first, then undocks, then teleports using the stored tile and
		/// site.
		/// </summary>
		public void End(Entity entity, EntityUniverseFacade facade)
		{
			this.OnCancel(entity);
			this.CancelDocked(entity, facade);
			this.Teleport(entity, facade, this.GetTilePos(entity), this.GetDockSite(entity));
		}

		/// <summary>
		/// With startDay 3 and the current day 4, a phase at or past WakeUpTimePhase clears both
		/// statuses. On the same day, they clear only if sleep began before WakeUpTimePhase and the
		/// phase has now reached it. A sleep begun after wake-up time clears nothing until the next
		/// day. A missing startDay reads -1, so any later day takes the first branch.
		/// </summary>
		public void CheckIfPlayerSleptAndRemoveStatuses(PlayerEntityLogic player, EntityUniverseFacade facade)
		{
			long startDay = player.ActionFacade.GetActionCookie("startDay", -1L);
			double startPhase = (double)player.ActionFacade.GetActionCookie("startPhase", -1.0);

			if (facade.DayNightCycle().Day > startDay)
			{
				if (facade.DayNightCycle().Phase >= Constants.WakeUpTimePhase)
				{
					player.StatusManager.RemoveStatus(PlayerStatusEffects.Sleepy);
					player.StatusManager.RemoveStatus(PlayerStatusEffects.Exhausted);
				}
			}
			else
			{
				if (startPhase < Constants.WakeUpTimePhase && facade.DayNightCycle().Phase >= Constants.WakeUpTimePhase)
				{
					player.StatusManager.RemoveStatus(PlayerStatusEffects.Sleepy);
					player.StatusManager.RemoveStatus(PlayerStatusEffects.Exhausted);
				}
			}
		}

		/// <summary>
		/// Cancel does not stop the action at once: it plays the end animation, and the End state
		/// does the undocking.
		/// </summary>
		public override void Cancel(Entity entity)
		{
			this.RunAnimation(entity, "dornenor.emote.Sleep.end", "End");
			entity.PlayerEntityLogic.HideStickyNotification("dornenor.notifications.getOutOfBed");
		}

		/// <summary>
		/// True when the dockedAction cookie holds either this kind or the sit action's kind.
		/// </summary>
		private bool IsPlayerAlreadyDocked(Entity entity)
		{
			string actionCookie = entity.Logic.ActionFacade.GetActionCookie("dockedAction", "");
			return actionCookie == this.Kind() || actionCookie == SitEntityAction.KindCode();
		}

		public override string Kind()
		{
			return SleepWithoutHomeEntityAction.KindCode();
		}

		public static string KindCode()
		{
			return "dornenor.entityAction.SleepWithoutHome";
		}

		/// <summary>
		/// Adds hiding of the sticky get-out-of-bed notice to the base forced cancel.
		/// </summary>
		public override void ForceCancel(Entity entity)
		{
			base.ForceCancel(entity);
			entity.PlayerEntityLogic.HideStickyNotification("dornenor.notifications.getOutOfBed");
		}
	}
}
