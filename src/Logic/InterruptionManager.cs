/*
 * Server-side state machine for night, sleep and faint transitions. The public start, stop and
 * hint calls only set trigger flags. Update consumes those flags in a fixed order (hint, start,
 * stop, sleep or faint, then time skip) and asks the Universe to stop time or advance phases. A
 * change the client must see sets _packetTrigger, and SendPackets then sends one
 * InterruptionUpdate to every viewport.
 */
using System.Collections.Generic;
using Plukit.Base;
using Dornenor.Core;
using Dornenor.Data;
using Dornenor.Notifications;

namespace Dornenor.Logic {
    public class InterruptionManager {
        private bool _hintTrigger;
        private bool _startTrigger;
        private bool _stopTrigger;
        private bool _sleepStartTrigger;
        private bool _faintStartTrigger;
        private bool _doTimeSkip;
        /// <summary>
        /// Step at which sleep or faint began; the time skip waits a fixed delay counted from here.
        /// </summary>
        private Timestep _sleepStart = Timestep.Null;
        private bool _hinted;
        /// <summary>
        /// Makes RequestFaint ask players to faint only once per transition; cleared when the
        /// transition stops.
        /// </summary>
        private bool _faintRequested;
        private bool _transition;
        private bool _sleeping;
        private bool _fainted;
        private bool _packetTrigger;
        private int _newDay;
        /// <summary>
        /// Set by RequestFaint when the current time is not between FaintPhase and
        /// WakeUpTimePhaseFaint. When it is set, a faint time skip does not advance the time phase.
        /// </summary>
        private bool _advanceTimeFaint;
        private bool _triggerTimeSkipDelayOverlay;

        public void Update(Timestep step, Universe universe) {
            
            // A hint is accepted once per night outside a transition; starting a transition resets
            // _hinted so the next night can hint again.
            if (_hintTrigger) {
                _hintTrigger = false;
                if (!_transition && !_hinted) {
                    _hinted = true;
                    _packetTrigger = true;
                }
            }

            // Start is handled before stop, so if both were requested since the last Update, the
            // transition ends closed and time is released.
            if (_startTrigger) {
                _startTrigger = false;
                if (!_transition) {
                    _transition = true;
                    _hinted = false;
                    _packetTrigger = true;
                    
                    universe.RequestStopTime(true, step);
                }
                // Runs whether or not the transition state actually changed.
                universe.UpdateNightTransitionMode();
            }

            if (_stopTrigger) {
                _stopTrigger = false;
                if (_transition) {
                    _transition = false;
                    _sleeping = false;
                    _fainted = false;
                    _faintRequested = false;
                    _packetTrigger = true;

                    universe.RequestStopTime(false, step);
                }
                universe.UpdateNightTransitionMode();
            }

            // Faint and sleep share one path, and _fainted only chooses the wake-up handling
            // later. A second start while already sleeping is ignored.
            if (_sleepStartTrigger || _faintStartTrigger) {
                if(_faintStartTrigger) _fainted = true;
                _sleepStartTrigger = false;
                _faintStartTrigger = false;
                if (!_sleeping) {
                    _sleepStart = step;
                    _sleeping = true;
                    _packetTrigger = true;
                    _doTimeSkip = true;
                }
            }

            if (_sleeping && _doTimeSkip) {
                // Waits until the delay in milliseconds, converted to timesteps, has passed since
                // _sleepStart. Until then the next packet asks the client to show the time-skip
                // overlay.
                if (step > _sleepStart + Constants.SleepTransitionTimeSkipDelayMilliseconds * Constants.TimestepsPerMilliSecond) {
                    _doTimeSkip = false;
                    _triggerTimeSkipDelayOverlay = false;
                    if (_fainted) {
                        if (!_advanceTimeFaint) universe.AdvanceToTimePhase(Constants.WakeUpTimePhaseFaint, true);
                    } else {
                        // A normal sleep wakes at WakeUpTimePhaseTimeStopped when the cycle's time
                        // is stopped, and at WakeUpTimePhase otherwise.
                        if (universe.DayNightCycle().TimeStopped()) universe.AdvanceToTimePhase(Constants.WakeUpTimePhaseTimeStopped, true);
                        else universe.AdvanceToTimePhase(Constants.WakeUpTimePhase, true);
                    }
                }
                else {
                    _triggerTimeSkipDelayOverlay = true;
                }
            }
        }

        public void SendPackets(List<ClientViewport> viewports, Season season) {
            // Packets go out only after a state change. The flag is cleared before building, so
            // one change yields one packet.
            if (!_packetTrigger) return;
            _packetTrigger = false;
            var blob = BlobAllocator.Blob(true);
            blob.SetBool("hinted", _hinted);
            blob.SetBool("transition", _transition);
            blob.SetBool("timeSkipDelay", _triggerTimeSkipDelayOverlay);
            blob.SetLong("newDay", _newDay);
            // Festival days for the given season travel with every packet, and the client replaces
            // its set with them.
            var festivalDays = ServerContext.FestivalDatabase.GetFestivalDays(season);
            var festivalBlob = blob.FetchList("festivalDays");
            foreach (var festivalDay in festivalDays) {
                var entry = BlobAllocator.ListEntry();
                entry.SetLong(festivalDay);
                festivalBlob.Add(entry);
            }

            var dataPacket = Allocator.DataPacketAllocator.Allocate();
            dataPacket.Initialize(DataPacketKind.InterruptionUpdate, blob, (Blob)null, true);
            foreach (var viewport in viewports) {
                // Each viewport receives its own clone; the original is recycled after the loop.
                viewport.SendPacket(dataPacket.Clone());
            }
            dataPacket.Recycle();
        }

        public void StartNightTransition(int day, Universe universe) {
            _startTrigger = true;
            _newDay = day;
            // Player entities lose all statuses except sleep; entities without PlayerEntityLogic
            // are skipped by the null-conditional call.
            foreach (var entityEntry in universe.AllEntities()) {
                var playerLogic = entityEntry.Value.PlayerEntityLogic;
                playerLogic?.StatusManager.RemoveAllStatusesExceptSleep();
            }
        }

        public void StopNightTransition() {
            _stopTrigger = true;
        }

        public void HintNightTransition(Timestep step, Universe universe) {
            // The notification is created once and shown to every player; the hint state change
            // itself waits for the next Update.
            var notification = GameContext.NotificationDatabase.CreateNotificationFromCode("dornenor.notifications.hintNightTransition", step, NotificationParams.EmptyParams, false);
            foreach (var entityEntry in universe.AllEntities()) {
                var playerLogic = entityEntry.Value.PlayerEntityLogic;
                playerLogic?.ShowNotification(notification);    
            }
            _hintTrigger = true;
        }

        public void RequestFaint(Universe universe) {
            if (_faintRequested) return;
            _faintRequested = true;
            foreach (var entityEntry in universe.AllEntities()) {
                var playerLogic = entityEntry.Value.PlayerEntityLogic;
                playerLogic?.RequestFainted(true);
            }
            _advanceTimeFaint = !universe.DayNightCycle().IsBetween(Constants.FaintPhase, Constants.WakeUpTimePhaseFaint);
        }

        public void StartSleepTransition() {
            _sleepStartTrigger = true;
        }

        public void StartFaintTransition() {
            _faintStartTrigger = true;
        }

        public bool IsInNightTransition() {
            return _transition;
        }
    }
}
