using System;
using Plukit.Base;
using Dornenor.Core;
using Dornenor.Trace;
using Dornenor.ValueSource;

namespace Dornenor.Sky {
	/// <summary>
	/// Day and Phase track the world clock, while the calendar day and phase drive seasons and may
	/// differ from Day after version changes.
	/// </summary>
	public class DayNightCycle {
		public const int CalendarVersion = 1;

		int _creationCalendarVersion = -1;
		public int CurrentCalendarVersion {
			get;
			private set;
		}

		public float Phase {
			get;
			private set;
		}

		public int Day {
			get;
			private set;
		}

		public bool IsNight {
			get;
			private set;
		}

		static int MinsPerDay {
			get;
			set;
		}

		public int StopTimeRequests {
			get;
			private set;
		}

		int _calendarDay;

		float _calendarPhase;
		public bool CalendarUpdatePending {
			get;
			private set;
		}

		Timestep _epoch = Timestep.Null;
		Timestep _prevStep = Timestep.Null;

		double _calendarEpochPhase;
		double _epochPhase;
		bool _timeStopped;
		bool _gamePaused;

		static DayNightCycle() {
			MinsPerDay = 1440;
		}

		/// <summary>
		/// The epoch becomes the last seen step, so Update measures elapsed time from here on top
		/// of the loaded Day plus Phase.
		/// </summary>
		public void UpdateFromBlob(Blob universeSettings, bool newWorld = false) {
			// transfer our current time to the new epoch
			_epoch = _prevStep;

			// Worlds saved without a day default to stopped time; worlds that have one default to
			// running.
			if (universeSettings.Contains("day")) {
				// old worlds should be stopped
				_timeStopped = universeSettings.GetBool("timeStopped", false);
			} else {
				// new worlds should not be stopped
				_timeStopped = universeSettings.GetBool("timeStopped", true);
			}

			// Get the time stop request count
			StopTimeRequests = (int)universeSettings.GetLong("timeStopRequests", 0L);

			Day = (int)universeSettings.GetLong("day", 0L);
			Phase = (float)universeSettings.GetDouble("phase", Constants.MiddayPhase);
			// A corrupt phase is rejected here because every later day and phase split would
			// inherit NaN.
			if (float.IsInfinity(Phase) || float.IsNaN(Phase)) {
				throw new Exception("Phase must be a normal number: " + Phase + " Day:" + Day);
			}
			_gamePaused = universeSettings.GetBool("paused", false);
			// given our own calculations of time so we can compute realtime phases
			_epochPhase = Day;
			_epochPhase += Phase;
			// Negative stored time is clamped so the clock never runs before day zero.
			if (_epochPhase < 0.0) {
				_epochPhase = 0.0;
			}

			IsNight = Phase > Constants.SundownPhase || Phase < Constants.DawnPhase;

			if (newWorld) {
				//Set the world to the Calander version
				_creationCalendarVersion = CalendarVersion;
			} else {
				if (!universeSettings.Contains("calendarVersion")) {
					//No calendarVersion indicates an older game version.
					//Why set it to zero instead of one? because CalendarVersion might change to version two and
					//      in that case what we might have to do is set it to version one first and
					//      THEN up it to version two. So do support that, we need to distinguish older worlds
					//      which should be version1, but created at version two. and version1 worlds that 
					//      have always been version 1.
					_creationCalendarVersion = 0;
				} else {
					// Saves with a calendar version but no creation version were created at
					// version 1.
					if (!universeSettings.Contains("creationCalendarVersion")) {
						_creationCalendarVersion = 1;
					} else {
						_creationCalendarVersion = (int)universeSettings.GetLong("creationCalendarVersion");
					}
				}
			}

			//update the calendar year to the latest calendarVersion.
			CurrentCalendarVersion = (int)universeSettings.GetLong("calendarVersion", 0L);
			switch (CurrentCalendarVersion) {

			case 0:
				{//Someone is updating even their current world from old client to new.
					//in this case, no calendarDay is stored, so we set it to the normal day.
					_calendarDay = ToCalendarDay(Day, 1);
					_calendarPhase = Phase;
				}
				break;
			case 1:
				{
					// In this case calendarEpoch holds day plus phase together, and it is split
					// into whole day and fraction.
					if (!universeSettings.Contains("calendarDay") && !newWorld) {
						//there was a bug so that basically it wrote day instead of calendarDay
						float calendarEpochPhase = (float)universeSettings.GetDouble("calendarEpoch", _epochPhase);
						_calendarDay = (int)Math.Floor(calendarEpochPhase);
						_calendarPhase = calendarEpochPhase - _calendarDay;
					} else {
						//normal operation of the calndar from the world.
						_calendarDay = (int)universeSettings.GetLong("calendarDay", Day);
						_calendarPhase = (float)universeSettings.GetDouble("calendarPhase", Constants.MiddayPhase);
					}
				}
				break;
			default:
				throw new Exception("Unknown Calendar version " + CurrentCalendarVersion + ". Possible corruption of universe settings.");
			}
			_calendarEpochPhase = _calendarDay;
			_calendarEpochPhase += _calendarPhase;
			if (_calendarEpochPhase < 0.0) {
				_calendarEpochPhase = 0.0;
			}

			//Now that we have up-bumped the calendarVersion to load it, we should go ahead and mark it thus.
			CurrentCalendarVersion = CalendarVersion;
		}

		public void StoreForMidday(Blob universeSettings, bool midday) {
			// Recombining and splitting again carries a phase of 1.0 or more into the day count.
			float allSeconds = Day + Phase;
			int day = (int)allSeconds;
			float phase = 0;
			if (midday) {
				phase = Constants.MiddayPhase;
			} else {
				phase = allSeconds - day;
			}

			float allCalendarSeconds = _calendarDay + _calendarPhase;
			int calendarDay = (int)allCalendarSeconds;
			float calendarPhase = 0;
			if (midday) {
				calendarPhase = Constants.MiddayPhase;
			} else {
				calendarPhase = allCalendarSeconds - calendarDay;
			}

			if (float.IsInfinity(phase) || float.IsNaN(phase)) {
				throw new Exception("Phase must be a normal number: " + phase + " Day: " + day);
			}
			if (float.IsInfinity(calendarPhase) || float.IsNaN(calendarPhase)) {
				throw new Exception("calendarPhase must be a normal number: " + calendarPhase + " Day: " + calendarDay);
			}
			Store(universeSettings, day, phase, calendarDay, calendarPhase);
		}

		public void Store(Blob universeSettings, bool ensureValid) {
			int day = Day;
			float phase = Phase;

			int calendarDay = _calendarDay;
			float calendarPhase = _calendarPhase;

			if (ensureValid) {
				float fullSeconds = Day + Phase;
				day = (int)fullSeconds;
				phase = fullSeconds - day;

				float allCalendarSeconds = _calendarDay + _calendarPhase;
				calendarDay = (int)allCalendarSeconds;
				calendarPhase = allCalendarSeconds - calendarDay;
			}
			if (float.IsInfinity(phase) || float.IsNaN(phase)) {
				throw new Exception("Phase must be a normal number: " + phase + " Day: " + day);
			}
			if (float.IsInfinity(calendarPhase) || float.IsNaN(calendarPhase)) {
				throw new Exception("calendarPhase must be a normal number: " + calendarPhase + " Day: " + calendarDay);
			}
			Store(universeSettings, day, phase, calendarDay, calendarPhase);
		}

		/// <summary>
		/// Both clocks are stored, since Day can fail to advance while the calendar keeps going.
		/// </summary>
		void Store(Blob universeSettings, int day, double phase, int calendarDay, double calendarPhase) {
			universeSettings.SetLong("creationCalendarVersion", _creationCalendarVersion);
			universeSettings.SetLong("calendarVersion", CurrentCalendarVersion);
			//store both the day and calendar day, since day can fail to advance.
			universeSettings.SetLong("day", day);
			universeSettings.SetDouble("phase", phase);
			universeSettings.SetLong("calendarDay", calendarDay);
			universeSettings.SetDouble("calendarPhase", calendarPhase);
		}

		/// <summary>
		/// Example: amount 1.5 from day 2 phase 0.75 gives 4.25, stored as day 4 phase 0.25.
		/// </summary>
		public void StoreAndAdvanceBy(Blob universeSettings, double amount) {
			int integer = (int)amount;
			float frac = (float)(amount - integer);

			float seconds = integer + frac;
			float allSeconds = Day + Phase + seconds;
			if (allSeconds < 0.0f) {
				allSeconds = 0.0f;
			}
			int day = (int)allSeconds;
			float phase = allSeconds - day;
			if (float.IsInfinity(phase) || float.IsNaN(phase)) {
				throw new Exception("Phase must be a normal number: " + phase + " Day: " + day);
			}


			int calInteger = (int)amount;
			float calFrac = (float)(amount - calInteger);

			float calSeconds = calInteger + calFrac;
			float allCalSeconds = _calendarDay + _calendarPhase + calSeconds;
			if (allCalSeconds < 0.0f) {
				allCalSeconds = 0.0f;
			}
			int calendarDay = (int)allCalSeconds;
			float calendarPhase = allCalSeconds - calendarDay;
			if (float.IsInfinity(calendarPhase) || float.IsNaN(calendarPhase)) {
				throw new Exception("Calendar phase must be a normal number: " + calendarPhase + " Day: " + calendarDay);
			}

			Store(universeSettings, day, phase, calendarDay, calendarPhase);
			// Only the blob changes here; the flag tells the caller a reload is needed to apply
			// it.
			CalendarUpdatePending = true;

		}

		public void StoreAndAdvanceToPhase(Blob universeSettings, float phase, bool advanceDay) {
			float oldPhase = Phase;

			int newDay = Day;
			// Moving to an earlier phase means the target is on the next day, but only when
			// advancing is allowed.
			if (advanceDay && phase < oldPhase) {
				newDay++;
			}
			if (newDay < 0) {
				newDay = 0;
			}

			float oldCalPhase = _calendarPhase;
			int calendarDay = _calendarDay;
			if (advanceDay && phase < oldCalPhase) {
				calendarDay++;
			}
			if (calendarDay < 0) {
				calendarDay = 0;
			}

			// The upper bound stays below 1.0 so the stored phase never rolls into the next day.
			phase = Plukit.Base.Extensions.Clamp(phase, 0.0f, 0.9999f);
			if (Double.IsInfinity(phase) || Double.IsNaN(phase)) {
				throw new Exception("Phase must be a normal number: " + phase + " Day: " + newDay);
			}

			// The calendar takes the same target phase as the world clock.
			Store(universeSettings, newDay, phase, calendarDay, phase);
			CalendarUpdatePending = true;
		}

		public void StoreAndAdvanceByMinutes(Blob universeSettings, int minutes, bool advanceDay) {
			int currMinutes = GetTimeInMinutes();
			int newDay = Day;
			// Going back in minutes means the target is tomorrow.
			if (advanceDay && minutes < currMinutes) {
				newDay++;
			}
			if (newDay < 0) {
				newDay = 0;
			}

			int calendarDay = _calendarDay;
			if (advanceDay && minutes < currMinutes) {
				calendarDay++;
			}
			if (calendarDay < 0) {
				calendarDay = 0;
			}

			double newPhase = MinutesToPhase(minutes);
			newPhase = Plukit.Base.Extensions.Clamp(newPhase, 0.0, 0.9999);
			if (Double.IsInfinity(newPhase) || Double.IsNaN(newPhase)) {
				throw new Exception("Phase must be a normal number: " + newPhase + " Day: " + newDay);
			}

			Store(universeSettings, newDay, newPhase, calendarDay, newPhase);
			CalendarUpdatePending = true;
		}


		public void Update(Timestep step) {
			// While stopped or paused the step is still recorded, so UpdateFromBlob can re-base on
			// it.
			if (_timeStopped || _gamePaused || StopTimeRequests > 0) {
				_prevStep = step;
				return;
			}

			if (_epoch.IsNull()) {
				_epoch = step;
			}
			// Elapsed microseconds become in-game days; with 1,000,000 microseconds a second this
			// turns real seconds into days.
			double micros = ((double)(step.Step - _epoch.Step) / 1000000.0);
			micros /= Constants.SecondsPerIngameDay;

			if (Constants.OfflineMode) {
				micros += ValueContainer.Read("time", "offset", 0.0);
			}
			// The offset is added before the split, so both clocks get the same shift.
			double calendarMicros = micros;
			micros += _epochPhase;

			calendarMicros += _calendarEpochPhase;
			if (micros < 0.0) {
				micros = 0.0;
			}

			if (calendarMicros < 0.0) {
				calendarMicros = 0.0;
			}

			// Floor keeps Phase in [0,1) for any non-negative total.
			Day = (int)Math.Floor(micros);
			Phase = (float)(micros - Day);

			if (float.IsInfinity(Phase) || float.IsNaN(Phase)) {
				throw new Exception("Phase must be a normal number: " + Phase + " s:" + micros + " Day:" + Day);
			}

			_calendarDay = (int)Math.Floor(calendarMicros);
			_calendarPhase = (float)(calendarMicros - _calendarDay);

			if (float.IsInfinity(_calendarPhase) || float.IsNaN(_calendarPhase)) {
				throw new Exception("_calendarPhase must be a normal number: " + _calendarPhase + " s:" + calendarMicros + " Day:" + _calendarDay);
			}

			_prevStep = step;

			IsNight = Phase > Constants.SundownPhase || Phase < Constants.DawnPhase;
		}

		public double MicroSecondsToDayFraction(long microSeconds) {
			return (double)microSeconds / (1000000.0 * Constants.SecondsPerIngameDay);
		}

		public void PauseTime() {
			if (_gamePaused) {
				return;
			}

			_gamePaused = true;

			Logger.WriteLine("Server in-game time paused at: Day " + Day + " Phase " + Phase.ToString("F3"));
		}

		public void StopTime() {
			if (_timeStopped) {
				return;
			}

			_timeStopped = true;

			Logger.WriteLine("Server in-game time stopped at: Day " + Day + " Phase " + Phase.ToString("F3"));
		}

		public void UnPauseTime(Timestep newEpoch) {
			if (!_gamePaused) {
				return;
			}

			_gamePaused = false;
			// The epoch is re-based on resume so time spent paused is not added.
			_epoch = newEpoch;
			_epochPhase = Day;
			_epochPhase += Phase;

			_calendarEpochPhase = _calendarDay;
			_calendarEpochPhase += _calendarPhase;

			Logger.WriteLine("Server in-game time unpaused at: Day " + Day + " Phase " + Phase.ToString("F3"));
		}

		public void ResumeTime(Timestep newEpoch) {
			if (!_timeStopped) {
				return;
			}

			_epoch = newEpoch;
			_epochPhase = Day;
			_epochPhase += Phase;

			_calendarEpochPhase = _calendarDay;
			_calendarEpochPhase += _calendarPhase;

			_timeStopped = false;

			Logger.WriteLine("Server in-game time resumed at: Day " + Day + " Phase " + Phase.ToString("F3"));
		}

		//if request = true, this will for a stop if there are no requests yet
		//if request = false, this will end a stop request
		public void RequestStopTime(bool request, Timestep newEpoch) {
			// Requests are counted so time runs again only once every stop request has been
			// released.
			StopTimeRequests += request ? 1 : -1;

			if (StopTimeRequests < 0) {
				StopTimeRequests = 0;
			}

			Logger.WriteLine("Setting stop time requests to: " + StopTimeRequests);

			// put everything back so we have a proper "clean" state
			_epoch = newEpoch;
			_epochPhase = Day;
			_epochPhase += Phase;

			_calendarEpochPhase = _calendarDay;
			_calendarEpochPhase += _calendarPhase;
		}

		public bool GamePaused() {
			return _gamePaused;
		}

		public bool TimeStopped() {
			return _timeStopped;
		}

		public int GetTimeInMinutes() {
			return GetTimeInMinutes(Phase);
		}

		public int GetTimeInMinutes(float phase) {
			// Example: phase 0.5 of 1440 minutes gives 720.
			return (int)Math.Round(MinsPerDay * phase);
		}

		public double MinutesToPhase(int minutes) {
			return (double)minutes / MinsPerDay;
		}

		public bool PastSleepTime() {
			return IsBetween(Constants.EarliestSleepTime, Constants.FaintPhase);
		}

		public bool IsBetween(double start, double end) {
			// If start is later than end the window wraps past midnight, so either side of it
			// counts.
			bool dayCrossing = start > end;
			if (dayCrossing) {
				return (Phase < end || Phase >= start);
			} else {
				return (Phase >= start && Phase < end);
			}
		}

		public int GetSeason() {
			// Seasons follow the calendar day and repeat every four seasons.
			int season = (_calendarDay / Constants.DaysPerSeason) % 4;
			if (season < 0 || season >= 4) {
				throw new Exception("Season out of bounds: " + season + " day: " + Day);
			}
			return season;
		}

		public int GetCalendarDayOfSeason() {
			return _calendarDay % Constants.DaysPerSeason;
		}

		public float GetCalendarPhase() {
			return _calendarPhase;
		}

		public int ToCalendarDay(int daysPassed) {
			// Same versions need no conversion; otherwise the saved gap between calendar day and
			// Day is kept.
			if (_creationCalendarVersion == CurrentCalendarVersion) {
				return daysPassed;//either no version change has ocurred, or someone just hacked the version, which they totally should not do. 
			}

			//a conversion between all the known versions should be done here.
			switch (CurrentCalendarVersion) {
			case 1: {
					//from version 0 to version 1 just pretends that all the calendar days are where they are. We just
					//keep track of the existing difference between calendar day and normal day.
					int oldDiff = _calendarDay - Day;
					return daysPassed + oldDiff;
				}
			}

			return daysPassed;
		}

		public static int ToCalendarDay(int daysPassed, int version) {
			switch (version) {
			case 1: {
					//because the seasons only switch every 16 days, not every 15.
					int season = daysPassed / 16;
					int seasonDayOffset = daysPassed % 16;
					return season * Constants.DaysPerSeason + seasonDayOffset;
				}
			}

			return daysPassed;
		}

		public void NotifyCalendarUpdated() {
			CalendarUpdatePending = false;
		}
	}
}
