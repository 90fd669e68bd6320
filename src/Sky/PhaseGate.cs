/*
 * Fires once per in-game day after a fixed daily phase is reached. _previousDay is the last day
 * whose gate was counted, and _previousDayPhase is that day plus the gate phase as an absolute day
 * time. A check returns true once the cycle's Day + Phase is more than one full day past that
 * mark, and then moves the mark forward.
 */
using Dornenor.Core;

namespace Dornenor.Sky {
	public struct PhaseGate {
		readonly float _phaseGate;
		int _previousDay;
		float _previousDayPhase;

		public int PreviousDay {
			get {
				return _previousDay;
			}
		}

		public PhaseGate(DayNightCycle dayNightCycle, float dailyPhaseGate) {
			_phaseGate = dailyPhaseGate;
			_previousDay = dayNightCycle.Day;
			// If the gate has not yet been reached today, the mark starts on yesterday. For
			// example, gate 0.25 at day 10 phase 0.1 gives previous day 9 and mark 9.25.
			if (dayNightCycle.Phase < _phaseGate) {
				_previousDay--;
			}
			_previousDayPhase = _previousDay + _phaseGate;
		}

		public PhaseGate(int previousDay, float dailyPhaseGate) {
			_phaseGate = dailyPhaseGate;
			_previousDay = previousDay;
			_previousDayPhase = _previousDay + _phaseGate;
		}

		public bool CheckAndUpdateOnSameDay(DayNightCycle dayNightCycle, bool catchup = true) {
			int day = dayNightCycle.Day;
			float fullSeconds = day + dayNightCycle.Phase;

			// Before WakeUpTimePhase the time counts as the previous day. A later day only moves
			// the mark and returns false.
			if (dayNightCycle.Phase < Dornenor.Core.Constants.WakeUpTimePhase) {
				day--;
			}

			if (day > _previousDay) {
				_previousDay = day;
				_previousDayPhase = day + _phaseGate;
				return false;
			} else if (fullSeconds - _previousDayPhase > 1.0) {
				if (dayNightCycle.Phase < _phaseGate && catchup) {
					day--;
				}
				_previousDay = day;
				_previousDayPhase = day + _phaseGate;

				return true;
			} else {
				return false;
			}
		}

		public bool CheckAndUpdate(DayNightCycle dayNightCycle, bool catchup = true) {
			int day = dayNightCycle.Day;
			float fullSeconds = day + dayNightCycle.Phase;
			// For example, with mark 9.25 at day 11 phase 0.3, the difference is 2.05, which is
			// greater than 1, so this returns true. Phase 0.3 is not below the gate, so the new
			// mark is 11.25.
			if (fullSeconds - _previousDayPhase > 1.0) {
				// With catchup, a check before today's gate records yesterday, so today's gate can
				// still fire later.
				if (dayNightCycle.Phase < _phaseGate && catchup) {
					day--;
				}
				_previousDay = day;
				_previousDayPhase = day + _phaseGate;
				return true;
			} else {
				return false;
			}
		}
	}
}
