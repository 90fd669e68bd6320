/*
 * Docks a player into a sleeping site and keeps them asleep until they jump, cancel, or the dock
 * disappears. Start finds the dock tile under the cursor and picks the site nearest the cursor hit
 * point. A player already docked at the same dock is undocked from the old site first; a player
 * docked somewhere else is turned away. Start then docks the player, sets home, locks heading and
 * position, stores the tile position and site name, marks the player sleeping, and records the
 * start day and phase. LoopUpdate, registered with Loop, handles staying asleep and clearing
 * Sleepy and Exhausted once wake-up time has passed. End cancels, undocks and teleports the
 * player.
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

namespace Dornenor.EntityActions
{
    internal sealed class SleepEntityAction : DockPlayerEntityAction
    {
        public SleepEntityAction()
        {
            RegisterState("Begin", Begin);
            RegisterState("Loop", Loop, true, LoopUpdate, true);
            RegisterState("End", End);
        }

        /// <summary>
        /// Returns true for sleeping; the override only reports this flag.
        /// </summary>
        internal override bool AllowDifferentDockAction()
        {
            return true;
        }

        public override void Start(Entity entity, EntityUniverseFacade facade)
        {
            var player = entity.PlayerEntityLogic;

            Vector3I tilePos;
            Vector3I tileAngle;
            var alreadyDocked = false;
            var alreadyDockedToOtherPosition = false;

            // A player locked in a conversation, or not looking at a tile, gets nothing: no
            // animation, no cookies and no docking.
            if (!player.LockedInConversation && entity.Logic.ItemFacade.LookingAtTile(out tilePos, out tileAngle))
            {
                // The as-cast yields null for tiles whose state logic is not a dock, and the
                // method then does nothing.
                var dockComponent = facade.FetchTileStateEntityLogic(tilePos, TileAccessFlags.None, ChunkFetchKind.PlayerAction, EntityId.NullEntityId) as DockTileStateEntityLogic;
                if (dockComponent != null)
                {
                    // When a dock has several sites, the one nearest the cursor hit point is
                    // chosen.
                    var site = dockComponent.GetNearestSite(player.TileCursorHitPoint());

                    if (site.CanDockPlayer())
                    {
                        // A non-empty "dockSite" cookie is taken to mean the player already holds
                        // a dock site, which starts the checks on the stored tile.
                        if (!player.ActionFacade.GetActionCookie("dockSite", "").IsNullOrEmpty())
                        {
                            TileStateEntityLogic logicCandidate;
                            // The tile logic at the stored tile position is compared with the dock
                            // now being targeted.
                            if (facade.TryFetchTileStateEntityLogic(this.GetTilePos(entity), TileAccessFlags.None, ChunkFetchKind.PlayerAction, EntityId.NullEntityId, out logicCandidate))
                            {
                                if (logicCandidate.Entity.DockTileStateEntityLogic != null)
                                {
                                    // Reference equality means the same dock object; docking again
                                    // there, even at another site, releases the old site first.
                                    if (object.ReferenceEquals(logicCandidate.Entity.DockTileStateEntityLogic, dockComponent))
                                    {
                                        var seat = this.GetDockSite(entity);
                                        DockSite currentSite;
                                        if (dockComponent.TryGetSite(seat, out currentSite))
                                        {
                                            // The old site is undocked before the new one is
                                            // docked. alreadyDocked then suppresses both the
                                            // get-out-of-bed hint and the too-early warning.
                                            currentSite.UnDockPlayer(true);
                                            alreadyDocked = true;
                                            player.SetActionCookie("dockSite", "");
                                        }
                                    }
                                    else
                                    {
                                        alreadyDockedToOtherPosition = true;
                                    }
                                }
                            }
                        }

                        // A player docked at a different dock leaves Start here before anything is
                        // changed.
                        if (alreadyDockedToOtherPosition) { return; }

                        site.DockPlayer(entity);

                        if (!alreadyDocked)
                        {
                            // The single parameter slot carries the Jump button, which LoopUpdate
                            // uses to leave the bed.
                            var notifParams = new NotificationParams(1);
                            notifParams.SetGameLogicalButton(0, GameLogicalButton.Jump);
                            var notification = GameContext.NotificationDatabase.CreateNotificationFromCode("dornenor.notifications.getOutOfBed", entity.Step, notifParams, false);
                            player.ShowNotification(notification);
                        }

                        entity.Logic.ActionFacade.SetActionCookie("dockedAction", Kind());
                        // The teleport position is recorded before the position is locked onto the
                        // site, so it is where the player stood when Start ran.
                        SetTeleportPosition(entity, entity.Physics.Position);
                        // Off-map players keep their old home and receive a notification instead.
                        if (!player.IsOffMap)
                        {
                            // This is a squared distance, so comparing it with 25 means an old
                            // home 5 units away or less gives no notice. For example, offsets of 3
                            // and 4 give 9 + 16 = 25, which is not greater than 25.
                            var preDist = Vector3D.DiffLengthSquared(entity.Physics.Position, player.GetHome());

                            player.SetHome(entity.Physics.Position);
                            if (preDist > 25d)
                            {
                                var notification = GameContext.NotificationDatabase.CreateNotificationFromCode("dornenor.notifications.newHomePosition", entity.Step, NotificationParams.EmptyParams, false);
                                player.ShowNotification(notification);
                            }
                        }
                        else
                        {
                            var notification = GameContext.NotificationDatabase.CreateNotificationFromCode("dornenor.notifications.HomePositionNotSet", entity.Step, NotificationParams.EmptyParams, false);
                            player.ShowNotification(notification);
                        }
                        // The dock's rotation and the site's Y rotation are added; for example,
                        // π/2 plus π/2 faces the player at π.
                        var rotation = dockComponent.GetRotationInRadians() + site.Rotation.Y;

                        player.SetLockedHeading(new Heading(rotation, 0));
                        player.SetLockedPosition(site.GetWorldPosition(), true);
                        player.SupressHeadLooking = true;
                        this.RunAnimation(entity, "dornenor.emote.Sleep.begin", "Begin");
                        entity.Logic.ActionFacade.SetActionCookie("charge", -1L);
                        this.SetTilePos(entity, tilePos);
                        this.SetDockSite(entity, site.Config.SiteName);

                        // When time is stopped and the cycle's Day is below 0.55, the tutorial
                        // notice is shown instead of the too-early one. The player is still put to
                        // sleep either way.
                        if (facade.IsTimeStopped() && facade.DayNightCycle().Day < 0.55f)
                        {
                            var sleepErrorNotification = GameContext.NotificationDatabase
                                .CreateNotificationFromCode("dornenor.notifications.cantSleepTutorial", entity.Step,
                                    NotificationParams.EmptyParams, false);
                            player.ShowNotification(sleepErrorNotification);
                        }
                        else if (!facade.DayNightCycle().PastSleepTime() && !alreadyDocked)
                        {
                            var sleepErrorNotification = GameContext.NotificationDatabase
                                .CreateNotificationFromCode("dornenor.notifications.tooEarlyForSleep", entity.Step,
                                    NotificationParams.EmptyParams, false);
                            player.ShowNotification(sleepErrorNotification);

                        }
                        // Every path that reaches this line marks the player sleeping, warning or
                        // not.
                        player.SetSleeping(true);
                        // The start phase and the truncated start day (3.7 becomes 3) are stored
                        // for CheckIfPlayerSleptAndRemoveStatuses.
                        entity.Logic.ActionFacade.SetActionCookie("startPhase", (double)facade.DayNightCycle().Phase);
                        entity.Logic.ActionFacade.SetActionCookie("startDay", (long)facade.DayNightCycle().Day);
                        return;
                    }
                }
            }
        }

        public void Begin(Entity entity, EntityUniverseFacade facade)
        {
            RunAnimation(entity, "dornenor.emote.Sleep.loop", "Loop");
        }

        public void LoopUpdate(Entity entity, EntityUniverseFacade facade)
        {
            // Held-item input keeps working while the player is asleep.
            entity.Inventory.ControlItem(facade, entity.Controller.ControlState(ControlAxis.Main), entity.Controller.ControlState(ControlAxis.Alt));

            // Holding Jump, not just clicking it, plays the end animation, and End then releases
            // the player.
            if (entity.Controller.ControlState(ControlAxis.Jump).Down)
            {
                RunAnimation(entity, "dornenor.emote.Sleep.end", "End");
                return;
            }

            var tilePos = this.GetTilePos(entity);
            // The dock is looked up again on every update, so a removed dock undocks the player
            // and ends the sleep.
            var dockComponent = facade.FetchTileStateEntityLogic(tilePos, TileAccessFlags.None, ChunkFetchKind.PlayerAction, EntityId.NullEntityId) as DockTileStateEntityLogic;
            if (dockComponent == null)
            {
                this.CancelDockedPlayer(entity, facade);
                RunAnimation(entity, "dornenor.emote.Sleep.end", "End");
            }
            else if (!dockComponent.BottomCenterValid())
            {
                var player = entity.PlayerEntityLogic;
                DockSite site;
                if (dockComponent.TryGetSite(this.GetDockSite(entity), out site))
                {
                    player.SetLockedPosition(site.GetWorldPosition(), true);
                }
            }

            // The status check runs on every update, so statuses clear while the player is still
            // in bed.
            if (entity.PlayerEntityLogic != null)
            {
                this.CheckIfPlayerSleptAndRemoveStatuses(entity.PlayerEntityLogic, facade);
            }
        }

        public void Loop(Entity entity, EntityUniverseFacade facade)
        {
            RunAnimation(entity, "dornenor.emote.Sleep.loop", "Loop");
        }

        protected override void OnCancel(Entity entity)
        {
            base.OnCancel(entity);
            entity.Logic.ActionFacade.NoNextAction();

            // Clearing "dockedAction" means IsPlayerAlreadyDocked no longer reports this player as
            // docked.
            entity.Logic.ActionFacade.SetActionCookie("dockedAction", "");
        }

        /// <summary>
        /// The player is released from the seat first, and then sleeping, the heading and position
        /// locks, head-look suppression and the "dockSite" cookie are reset.
        /// </summary>
        private void CancelDockedPlayer(Entity entity, EntityUniverseFacade facade)
        {
            var player = entity.PlayerEntityLogic;

            this.UndockFromSeat(facade, this.GetTilePos(entity), this.GetDockSite(entity));

            player.SetSleeping(false);
            player.SetLockedHeading(default(Heading?));
            player.SetLockedPosition(default(Vector3D?), false);
            player.SupressHeadLooking = false;
            player.SetActionCookie("dockSite", "");
        }

        /// <summary>
        /// Besides the release, this hides the get-out-of-bed notice and runs one last status
        /// check, so waking by cancellation still clears the statuses if wake-up time has passed.
        /// </summary>
        internal override void CancelDocked(Entity entity, EntityUniverseFacade facade)
        {
            var player = entity.PlayerEntityLogic;
            this.CancelDockedPlayer(entity, facade);
            player.HideStickyNotification("dornenor.notifications.getOutOfBed");
            player.SetActionCookie("dockSite", "");
            this.CheckIfPlayerSleptAndRemoveStatuses(entity.PlayerEntityLogic, facade);
        }

        /// <summary>
        /// The order matters: OnCancel stops the chain, CancelDocked unlocks the position, and
        /// Teleport runs last, after the player is free to move.
        /// </summary>
        public void End(Entity entity, EntityUniverseFacade facade)
        {
            this.OnCancel(entity);
            this.CancelDocked(entity, facade);
            this.Teleport(entity, facade, this.GetTilePos(entity), this.GetDockSite(entity));
        }

        /// <summary>
        /// Two cases clear Sleepy and Exhausted. The first is a later day at or past the wake-up
        /// phase; for example, start day 2 and now day 3 after wake-up. The second is a start
        /// before the wake-up phase and now at or past it on the same day. A missing startDay reads
        /// as -1, so for any non-negative day the first case only checks the phase.
        /// </summary>
        public void CheckIfPlayerSleptAndRemoveStatuses(PlayerEntityLogic player, EntityUniverseFacade facade)
        {
            // Remove sleep penalty for exhaustion and sleepiness
            long startDay = player.ActionFacade.GetActionCookie("startDay", -1L);
            double startPhase = player.ActionFacade.GetActionCookie("startPhase", -1d);

            if (facade.DayNightCycle().Day > startDay && facade.DayNightCycle().Phase >= Constants.WakeUpTimePhase)
            {
                player.StatusManager.RemoveStatus(PlayerStatusEffects.Sleepy);
                player.StatusManager.RemoveStatus(PlayerStatusEffects.Exhausted);
            }
            else if (startPhase < Constants.WakeUpTimePhase && facade.DayNightCycle().Phase >= Constants.WakeUpTimePhase)
            {
                player.StatusManager.RemoveStatus(PlayerStatusEffects.Sleepy);
                player.StatusManager.RemoveStatus(PlayerStatusEffects.Exhausted);
            }
        }

        /// <summary>
        /// Cancel does not undock here; it plays the end animation, and the End state then does the
        /// release and teleport.
        /// </summary>
        public override void Cancel(Entity entity)
        {
            RunAnimation(entity, "dornenor.emote.Sleep.end", "End");
            entity.PlayerEntityLogic.HideStickyNotification("dornenor.notifications.getOutOfBed");
        }

        /// <summary>
        /// The player counts as docked if the stored docked action is either sleeping or sitting.
        /// </summary>
        private bool IsPlayerAlreadyDocked(Entity entity)
        {
            var dockedAction = entity.Logic.ActionFacade.GetActionCookie("dockedAction", "");

            return dockedAction == this.Kind() || dockedAction == SitEntityAction.KindCode();
        }

        public override string Kind()
        {
            return KindCode();
        }

        public static string KindCode()
        {
            return "dornenor.entityAction.Sleep";
        }

        /// <summary>
        /// A forced cancel also hides the sticky get-out-of-bed notification, which the base class
        /// would otherwise leave showing.
        /// </summary>
        public override void ForceCancel(Entity entity)
        {
            base.ForceCancel(entity);
            entity.PlayerEntityLogic.HideStickyNotification("dornenor.notifications.getOutOfBed");
        }
    }
}
