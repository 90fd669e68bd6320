/*
 * Runs the server's daily cycle on each update. Three phase gates on the day/night cycle trigger
 * the sleepy hint, the faint request and the night transition. A delayed start step then performs
 * the once-per-transition work: order shipping, merchant restocking, pet gifts, a data flush,
 * festival, weather and player journals. The startMeta flag and the number of days passed are
 * handed to farming, gathering and star bits on every step. The transition ends only after a
 * minimum duration, and only once the subsystems are idle and saves have finished, or once the
 * deadline is reached.
 */
using System;
using Plukit.Base;
using Dornenor.Core;
using Dornenor.Festivals;
using Dornenor.Logic;
using Dornenor.Sky;
using Dornenor.Trace;
using Dornenor.Entities;

namespace Dornenor.LivingWorld
{
    internal sealed class LivingWorldManager
    {
        public readonly OrderShippingManager OrderShippingManager;
        public readonly MerchantManager MerchantManager;
        public readonly PetManager PetManager;
        public readonly FestivalManager FestivalManager;
        private readonly StarBitsManager _starBits;

        private readonly Farming _farming = new Farming();
        private readonly Gathering _gathering = new Gathering();

        private PhaseGate _nightTransitionGate;
        private PhaseGate _faintGate;
        private PhaseGate _hintGate;

        /// <summary>
        /// Days between the previous and current day at the last transition crossing. It is kept
        /// until the next crossing and passed to gathering and star bits on every step.
        /// </summary>
        private int _daysJustPassed;

        private Timestep _nightTransitionDeadline;
        private Timestep _nightTransitionMinimumDuration;
        private Timestep _nightTransitionStartDelay;

        private bool _nightTransitionActive;

        /// <summary>
        /// Reusable buffer for the player list, cleared after each use.
        /// </summary>
        private readonly Lyst<Entity> _players = new Lyst<Entity>();

        public LivingWorldManager(Universe universe)
        {
            var dayNightCycle = universe.DayNightCycle();
            _nightTransitionGate = new PhaseGate(dayNightCycle, Constants.TransitionPhase);
            _faintGate = new PhaseGate(dayNightCycle, Constants.FaintPhase);
            _hintGate = new PhaseGate(dayNightCycle, Constants.HintSleepyPhase);
            _daysJustPassed = 0;

            OrderShippingManager = new OrderShippingManager(universe);
            MerchantManager = new MerchantManager(universe);
            PetManager = new PetManager(universe);
            FestivalManager = new FestivalManager();
            _starBits = new StarBitsManager(universe);
        }

        public void Update(Timestep step, Universe universe)
        {
            using (new TraceScope(TraceKeys.LivingWorld_Update))
            {
                var dayNightCycle = universe.DayNightCycle();

                // Captured before CheckAndUpdate so that the day count below compares against the
                // value the gate held before this update.
                var previousDay = _nightTransitionGate.PreviousDay;

                if (_nightTransitionGate.CheckAndUpdate(dayNightCycle, true))
                {
                    // Example: previous day 4 and current day 5 give 1. Abs keeps the count
                    // non-negative whichever way the subtraction goes.
                    _daysJustPassed = Math.Abs(dayNightCycle.Day - previousDay);
                    universe.InterruptionManager().StartNightTransition(dayNightCycle.Day, universe);
                    // The daily work is not run here; it runs on the first update at or after this
                    // delayed step.
                    _nightTransitionStartDelay = step + Constants.NightTransitionStartDelay;
                }

                if (_faintGate.CheckAndUpdate(dayNightCycle, true))
                {
                    universe.InterruptionManager().RequestFaint(universe);
                }

                // Unlike the other two gates, this one uses the same-day check.
                if (_hintGate.CheckAndUpdateOnSameDay(dayNightCycle, true))
                {
                    universe.InterruptionManager().HintNightTransition(step, universe);
                }

                MerchantManager.Update(step);

                // True only on the step that runs the daily work, and passed to farming, gathering
                // and star bits below.
                var startMeta = false;

                // Set whenever this step wrote bulk data. While the deadline is still ahead, this
                // holds the transition open for at least one more update.
                var dataFlushed = false;

                if (!_nightTransitionStartDelay.IsNull() && _nightTransitionStartDelay <= step)
                {
                    startMeta = true;
                    _nightTransitionDeadline = step + Constants.NightTransitionTimeoutDuration;
                    _nightTransitionMinimumDuration = step + Constants.NightTransitionMinimumDuration;

                    OrderShippingManager.PerformDailyOrderShipping(universe);
                    MerchantManager.PopulateMerchantStalls(universe);
                    PetManager.SpawnPetGifts(universe);
                    universe.FlushAllPlayerData();
                    _nightTransitionStartDelay = default(Timestep);
                    _nightTransitionActive = true;
                    universe.WriteServerInfo();

                    FestivalManager.UpdateFestival(universe, false);

                    universe.WeatherManager.SwitchDay(universe, FestivalManager);

                    universe.GetPlayers(_players);
                    foreach (var player in _players)
                    {
                        if (player.PlayerEntityLogic != null)
                        {
                            player.PlayerEntityLogic.DailyJournalUpdate(universe);
                        }
                    }
                    _players.Clear();

                    dataFlushed = true;
                }

                if (FestivalManager.ImmediateQuestRequired)
                {
                    FestivalManager.UpdateFestival(universe, true);
                    dataFlushed = true;
                }

                _farming.Update(step, universe, startMeta, _nightTransitionActive);
                _gathering.Update(step, universe, startMeta, _daysJustPassed, _nightTransitionActive);
                _starBits.Update(step, universe, startMeta, _daysJustPassed);

                if (_nightTransitionDeadline.IsNull())
                {
                    return;
                }
                // The transition never ends before the minimum duration has elapsed, even if
                // everything is idle.
                if (_nightTransitionMinimumDuration > step)
                {
                    return;
                }

                // While the deadline is still ahead, a busy subsystem, a pending database save or
                // a flush on this step keeps the transition running. Once the deadline has passed,
                // the transition is stopped regardless.
                if ((_farming.IsBusy() || _gathering.IsBusy() || universe.DatabaseSavesPending() || dataFlushed) && _nightTransitionDeadline > step)
                {
                    return;
                }

                _nightTransitionDeadline = default(Timestep);
                _nightTransitionActive = false;
                universe.InterruptionManager().StopNightTransition();
            }
        }

        /// <summary>
        /// Only festival and star bits state are saved. The gates, the pending timesteps and the
        /// day count are not saved and start again from the constructor's values.
        /// </summary>
        public void Store(Blob blob)
        {
            FestivalManager.Store(blob);
            _starBits.Store(blob);
        }

        public void Restore(Blob blob)
        {
            FestivalManager.Restore(blob);
            _starBits.Restore(blob);
        }
    }
}
