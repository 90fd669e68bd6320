/*
 * Keeps a fixed set of on-screen notification slots in the web overlay in step with the player's
 * sticky and active notification lists. Update runs each timestep. It replays repeat sounds and
 * asks the overlay to hide expired or withdrawn entries. Then it fills free slots, stickies before
 * flashes, unless an overlay screen is open or was open within the last 1.5 seconds. The overlay
 * reports back through bound callbacks: slot positions, when a slot is shown, and when it was
 * hidden. The hidden callback, OnNotificationHidden, is the only method that frees a slot.
 */
using Plukit.Base;
using Dornenor.Core;
using Dornenor.Items;
using Dornenor.Notifications;
using Dornenor.Rendering;
using Dornenor.Sound;
using System;
using System.Collections.Generic;

namespace Dornenor.Client
{
    public class NotificationController
    {
        /// <summary>
        /// Number of occupied slots. DisplayNotification raises it and OnNotificationHidden lowers
        /// it, and the fill loop in Update stops once it reaches the maximum.
        /// </summary>
        private int _displayedNotificationCount;
        /// <summary>
        /// NotifyViewPortResized sets this and the next Update consumes it, so several resizes
        /// within one timestep cause a single rebind.
        /// </summary>
        private bool _viewPortResizedNotification;

        private readonly Notification[] _displayedNotifications = new Notification[Constants.MaxDisplayedNotifications];
        private readonly Vector2F[] _layout = new Vector2F[Constants.MaxDisplayedNotifications];
        /// <summary>
        /// A slot becomes true when the overlay's setNotificationDisplayed callback arrives. It
        /// becomes false when Update requests that the slot be hidden, but the slot itself stays
        /// occupied until the overlay confirms the hide.
        /// </summary>
        private readonly bool[] _displaying = new bool[Constants.MaxDisplayedNotifications];
        /// <summary>
        /// Per-slot value that is read and written through LastShownSlotCount and
        /// SetSlotLastShownCount; it is reset to 0 whenever the slot is freed.
        /// </summary>
        private readonly int[] _slotLastShownCount = new int[Constants.MaxDisplayedNotifications];
        /// <summary>
        /// While set, the get-out-of-bed sticky notification is skipped when slots are filled.
        /// Update clears it after a fill pass in which that notification was not skipped.
        /// </summary>
        private bool _hideSleepNotifs = false;

        /// <summary>
        /// No new notifications are placed before this timestep; it is pushed forward on every
        /// Update while the loading screen or an interruption is open.
        /// </summary>
        private Plukit.Base.Timestep _dontDisplayStep;

        public NotificationController()
        {
            this.Bind();
        }

        private void Bind()
        {
            WebOverlayRenderer renderer = ClientContext.WebOverlayRenderer;
            renderer.Bind("onNotificationHidden", this.OnNotificationHidden);
            renderer.Bind("bindNotificationSlots", this.BindSlots);
            // The overlay sends the slot index as a decimal string.
            renderer.Bind("setNotificationDisplayed", (args) => { this._displaying[int.Parse(args)] = true; });
        }

        /// <summary>
        /// Frees the slot only if it holds a notification that reports itself displayed. A
        /// non-sticky notification also leaves the player's active list, so it is not placed again.
        /// A sticky one stays in its own list and can be placed again later.
        /// </summary>
        private void OnNotificationHidden(string args)
        {
            int slot = int.Parse(args);
            Notification notification = this._displayedNotifications[slot];
            if (notification != null && notification.Displayed)
            {
                this._displayedNotifications[slot] = null;
                if (!notification.Sticky())
                {
                    ClientContext.PlayerFacade.ActiveNotifications.Remove(notification);
                }
                --this._displayedNotificationCount;
                this._slotLastShownCount[slot] = 0;
            }
        }

        public void Update(Timestep timestep)
        {
            bool anyOverlayOpen = ClientContext.OverlayController.LoadingScreen.IsOpen() || ClientContext.OverlayController.Interruptions.IsOpen();
            if (anyOverlayOpen)
            {
                // This is 1.5 seconds expressed in timesteps, counted from the latest timestep an
                // overlay was open, so notifications wait briefly after the overlay closes.
                _dontDisplayStep = timestep + (long)(Constants.TimestepsPerSecond * 1.5f);
            }

            if (this._viewPortResizedNotification)
            {
                this._viewPortResizedNotification = false;
                /* kind of a dirty hack, but we just want to redisplay the notifications */
                ClientContext.WebOverlayRenderer.Call("rebindNotifications", null);
            }

            for (int i = 0; i < this._displayedNotifications.Length; i++)
            {
                Notification notification = this._displayedNotifications[i];
                if (notification != null)
                {
                    // Replays the sound each time the combined count reaches a multiple of 5 at or
                    // beyond the trigger. For example, count 10 with trigger 6 plays, sets the
                    // trigger to 11, and the next sound comes at 15.
                    if (notification.CombinedCount >= notification.SoundTriggerCounter && notification.CombinedCount % 5 == 0f)
                    {
                        string sound = notification.SoundEffect();
                        if (!string.IsNullOrEmpty(sound))
                            ClientContext.SoundManager.PlaySound(sound);
                        notification.SoundTriggerCounter = notification.CombinedCount + 1;
                    }

                    // Display is called again for a non-sticky slot whose notification still
                    // reports not displayed. The branches below only ask the overlay to hide; the
                    // slot is freed when OnNotificationHidden comes back.
                    if (!notification.Sticky() && !notification.Displayed)
                    {
                        notification.Display(this, i, timestep);
                    }
                    else if (!notification.Sticky() && notification.HasExpired(timestep))
                    {
                        ClientContext.WebOverlayRenderer.Call("hideNotification", IntegerStrings.ToString(i));
                        this._displaying[i] = false;
                    }
                    else if (notification.Sticky() && !ClientContext.PlayerFacade.StickyNotifications.Contains(notification))
                    {
                        ClientContext.WebOverlayRenderer.Call("hideNotification", IntegerStrings.ToString(i));
                        this._displaying[i] = false;
                    }
                    else if (notification.Sticky() && anyOverlayOpen)
                    {
                        ClientContext.WebOverlayRenderer.Call("hideNotification", IntegerStrings.ToString(i));
                        this._displaying[i] = false;
                    }
                }
            }

            // Hiding above still runs while placement is suppressed; only placing new
            // notifications waits. This early return also leaves _hideSleepNotifs set.
            if (anyOverlayOpen || _dontDisplayStep > timestep)
                return;

            List<Notification> stickyNotifications = ClientContext.PlayerFacade.StickyNotifications;
            List<Notification> activeNotifications = ClientContext.PlayerFacade.ActiveNotifications;

            bool prevIgnoreSleeping = false;
            // Each pass places at most one notification and then restarts, so the count and the
            // free slots are rechecked. The loop ends when a pass places nothing or all slots are
            // full.
            while (this._displayedNotificationCount < Constants.MaxDisplayedNotifications)
            {
                // first try to display new sticky notifications
                bool newDisplayed = false;
                foreach (Notification notification in stickyNotifications)
                {
                    // no duplicates
                    if (Array.FindIndex(_displayedNotifications, x => x != null && notification.Equals(x)) >= 0)
                        continue;

                    // find slot, should never be -1 but whatever
                    int slot = Array.FindIndex(_displayedNotifications, x => x == null);
                    // If no free slot is left, the sticky loop breaks and the flash loop below
                    // finds no slot either, so the while loop ends.
                    if (slot == -1)
                        break;

                    // This skip is only checked after a free slot was found, so prevIgnoreSleeping
                    // records that the notification was held back from a slot.
                    if (_hideSleepNotifs && notification.Code() == "dornenor.notifications.getOutOfBed")
                    {
                        prevIgnoreSleeping = true;
                        continue;
                    }

                    this.DisplayNotification(notification, slot, timestep);
                    newDisplayed = true;

                    break;
                }
                if (newDisplayed)
                    continue;

                // then display new flash notifications
                foreach (Notification flash in activeNotifications)
                {
                    // Flashes that already report being displayed are not placed a second time.
                    if (flash.Displayed)
                        continue;

                    int slot = Array.FindIndex(_displayedNotifications, x => x == null);
                    if (slot == -1)
                        break;

                    this.DisplayNotification(flash, slot, timestep);
                    newDisplayed = true;

                    break;
                }
                if (newDisplayed)
                    continue;

                break;
            }


            // If the while loop did not run, prevIgnoreSleeping stays false and the flag is
            // cleared here as well.
            if (!prevIgnoreSleeping)
                _hideSleepNotifs = false;
        }

        /// <summary>
        /// Reads overlay JSON holding a "layout" list of entries with slot, left and top, and
        /// stores each position by its slot index. The blob is returned to the allocator
        /// afterwards.
        /// </summary>
        private void BindSlots(string arg)
        {
            Blob blob = BlobAllocator.Blob(true);
            blob.ReadJson(arg);
            List<BlobEntry> positions = blob.FetchList("layout");
            for (int i = 0; i < positions.Count; i++)
            {
                Blob position = positions[i].Blob();
                _layout[position.GetLong("slot")] = new Vector2F(position.GetLong("left"), position.GetLong("top"));
            }
            Blob.Deallocate(ref blob);
        }

        /// <summary>
        /// The slot is occupied before Display is called, so GetNotification already returns it.
        /// After the sound, SoundTriggerCounter goes up by one; Update's repeat check compares this
        /// counter against CombinedCount.
        /// </summary>
        private void DisplayNotification(Notification notification, int slot, Timestep timestep)
        {
            this._displayedNotifications[slot] = notification;
            notification.Display(this, slot, timestep);
            ++this._displayedNotificationCount;

            string sound = notification.SoundEffect();
            if (!string.IsNullOrEmpty(sound))
                ClientContext.SoundManager.PlaySound(sound);

            notification.SoundTriggerCounter++;
        }

        /// <summary>
        /// Destroys all overlay entries, then runs the hidden callback for every slot index.
        /// Counts, slot contents and the active list are updated as if each notification had been
        /// hidden. Slots whose notification does not report displayed are left as they are.
        /// </summary>
        public void ClearAllOverlayNotifications()
        {
            WebOverlayRenderer renderer = ClientContext.WebOverlayRenderer;
            renderer.Call("destroyAllNotifications", null);
            for (int i = 0; i < this._displayedNotifications.Length; i++)
            {
                this.OnNotificationHidden(i.ToString());
            }
        }

        public void Refresh()
        {
            for (int i = 0; i < this._displayedNotifications.Length; i++)
            {
                Notification notification = this._displayedNotifications[i];
                if (notification != null)
                    notification.RefreshDisplay(this, i);
            }
        }

        public void SendNotificationToOverlay(Blob blob)
        {
            WebOverlayRenderer renderer = ClientContext.WebOverlayRenderer;
            renderer.Call("showNotification", blob.ToString());
        }

        /// <summary>
        /// Only sets a flag; the overlay is asked to rebind on the next Update.
        /// </summary>
        public void NotifyViewPortResized()
        {
            this._viewPortResizedNotification = true;
        }

        public int LastShownSlotCount(int slot)
        {
            return this._slotLastShownCount[slot];
        }

        public void SetSlotLastShownCount(int slot, int value)
        {
            this._slotLastShownCount[slot] = value;
        }

        public bool HasNotifications()
        {
            return this._displayedNotificationCount > 0;
        }

        public Notification GetNotification(int slot)
        {
            return this._displayedNotifications[slot];
        }

        public bool IsDisplaying(int slot)
        {
            return this._displaying[slot];
        }

        public Vector2F GetSlotPosition(int i)
        {
            return this._layout[i];
        }

        /// <summary>
        /// Affects only the following fill passes in Update; see _hideSleepNotifs.
        /// </summary>
        public void HideSleepNotifs()
        {
            _hideSleepNotifs = true;
        }
    }
}
