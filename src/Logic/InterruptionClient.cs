/*
 * Client side of the night transition. Handle copies the latest server state from an interruption
 * packet. Update then moves the interruption overlay toward that state: it opens the overlay with
 * the target day and festival days, or closes it once a close is requested.
 */
using System.Collections.Generic;
using Plukit.Base;
using Dornenor.Data;

namespace Dornenor.Logic {
    public class InterruptionClient {
        private bool _transition;
        private bool _delayingForTimeSkip;
        private int _targetDay;
        /// <summary>
        /// Refilled on every packet, so it holds only the latest packet's days.
        /// </summary>
        private readonly HashSet<int> _festivalDays = new HashSet<int>();

        public void Update(Timestep step, Universe universe) {
            // While the server reports a time-skip delay and the time-skip overlay is not yet
            // shown, selfie mode is exited and the overlay is shown.
            if (!ClientContext.OverlayController.Interruptions.ShownTimeSkipOverlay()) {
                if (_delayingForTimeSkip) {
                    ClientContext.UserInput.ExitSelfieMode();
                    ClientContext.OverlayController.Interruptions.ShowTimeSkipOverlay();
                }
            }
            // Nothing more to do while the overlay's open state already matches the requested
            // transition.
            if (ClientContext.OverlayController.Interruptions.IsOpen() == _transition) return;
            if (_transition) {
                // A running fishing or mini-game overlay is paused before the night transition
                // covers it.
                if (ClientContext.OverlayController.Fishing.IsOpen()) ClientContext.OverlayController.Fishing.Pause();
                if (ClientContext.OverlayController.MiniGameController.IsOpen()) ClientContext.OverlayController.MiniGameController.Pause();
                ClientContext.OverlayController.Interruptions.SetupNightTransition(universe.DayNightCycle().ToCalendarDay(_targetDay), _festivalDays);
                ClientContext.OverlayController.Interruptions.ShowNightTransition();
            } else {
                ClientContext.OverlayController.Interruptions.AllowHideNightTransition();
                // Hiding waits until the overlay reports a close request, and the clock gets the
                // current date first.
                if (ClientContext.OverlayController.Interruptions.CloseRequested()) {
                    ClientContext.OverlayController.Clock.UpdateDate(universe.DayNightCycle().GetCalendarDayOfSeason(), universe.DayNightCycle().GetSeason());
                    ClientContext.OverlayController.Interruptions.HideNightTransition();
                }
            }
        }

        public void Handle(DataPacket dataPacket) {
            var blob = dataPacket.Blob;
            _transition = blob.GetBool("transition");
            _delayingForTimeSkip = blob.GetBool("timeSkipDelay");
            _targetDay = (int)blob.GetLong("newDay");
            _festivalDays.Clear();
            foreach (var entry in blob.FetchList("festivalDays")) {
                _festivalDays.Add((int)entry.GetLong());
            }
        }
    }
}
