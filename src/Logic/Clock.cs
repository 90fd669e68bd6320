/*
 * Produces Timesteps in microseconds from a Stopwatch. A master clock starts from wall-clock time
 * since the Unix epoch and can persist that epoch in a Blob. A slave clock reads zero until its
 * first server timestamp and then follows the server. Each Now call adds the time elapsed since
 * the previous call to _epoch, so reading the clock changes it. Server stamps reach a slave
 * directly or are buffered by the three-argument ServerTimeStamp until FlushServerTimestamp. Each
 * stamp refines a link-lag estimate and then either snaps the clock or sets a rate factor that Now
 * applies for the next four seconds.
 */
using System;
using System.Diagnostics;
using Plukit.Base;

namespace Dornenor.Logic {
	public sealed class Clock {
		private readonly long _frequency;
		private readonly bool _slave;
		private bool _slaveTimestepRecieved;

		private readonly Stopwatch _stopwatch;

		private long _adjustmentCount;
		private double _adjustmentFactor;
		private long _epoch;
		private long _tickEpoch;
		private long _drift;

		private Timestep _serverTimestep;
		private Timestep _initialServerTimeStamp;
		private Timestep _initialLocalTimestep;
		private bool _receivedServerTimeStamp;

		/// <summary>
		/// Over the 4,000,000 µs window, these drift bounds limit the rate factor to between 0.9875
		/// and 1.125.
		/// </summary>
		private const long AdjustmentSlowdownBound = -50000;
		private const long AdjustmentSpeedupBound = 500000;
		private const long AdjustmentWindow = 4000000;

		private int _linkLagEstimationConfidence;
		private long _linkLagEstimation;

		public Clock(bool slave) {
			_frequency = Stopwatch.Frequency;
			_stopwatch = new Stopwatch();
			_stopwatch.Start();
			_tickEpoch = _stopwatch.ElapsedTicks;
			_slave = slave;
			_adjustmentFactor = 1;

			if (!slave) {
				_epoch = (long)((DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalMilliseconds * 1000.0);
			} else {
				_epoch = 0;
			}
		}

		public void RestoreFrom(Blob blob) {
			if (_slave) {
				throw new Exception("Attempting to restore slave clock from stored data.");
			}

			_epoch = blob.GetLong("epoch", 0);
		}

		public void StoreEpoch(Blob blob) {
			if (_slave) {
				throw new Exception("Attempting to store slave clock epoch.");
			}

			blob.SetLong("epoch", _epoch);
		}

		public void ServerTimeStamp(Timestep serverTimeStamp, long optimisticUptripTime) {
			if (!_slave) {
				throw new InvalidOperationException();
			}

			if (optimisticUptripTime < _linkLagEstimation) {
				_linkLagEstimation = optimisticUptripTime;
			} else {
				// Example: an estimate of 200 with confidence 3 and a sample of 400 gives (600 +
				// 400) / 4 = 250; a smaller sample replaces the estimate outright.
				_linkLagEstimation = (_linkLagEstimation * _linkLagEstimationConfidence + optimisticUptripTime) / (_linkLagEstimationConfidence + 1);
			}

			if (_linkLagEstimationConfidence < 100) {
				_linkLagEstimationConfidence++;
			}

			serverTimeStamp += _linkLagEstimation;

			if (_epoch == 0) {
				_epoch = serverTimeStamp.Step;
				_tickEpoch = _stopwatch.ElapsedTicks;
				_adjustmentFactor = 1;
				_slaveTimestepRecieved = true;
			}

			var delta = serverTimeStamp - Now();

			// The clock snaps instead of smoothing when the adjusted server time is more than 30 s
			// behind or more than 1 s ahead of local time.
			if (delta < -30000000 || delta > 1000000) {
				Console.WriteLine("Clock timestep delta too large: " + delta);
				_epoch = serverTimeStamp.Step;
				_tickEpoch = _stopwatch.ElapsedTicks;
				_adjustmentFactor = 1;
				_drift = 0;
			} else {
				var bdrift = delta;
				var adrift = _drift * _adjustmentCount / AdjustmentWindow;

				// Decay influence of old drift.
				if (adrift > bdrift) {
					bdrift = (adrift * 99 + bdrift) / 100;
				}

				_drift = bdrift;

				_adjustmentCount = AdjustmentWindow;
				// Example: a drift of 200,000 gives 1.05, so the next 4,000,000 µs of local time
				// run 200,000 µs fast and close the gap.
				_adjustmentFactor = 1 + ((double)(_drift.Clamp(AdjustmentSlowdownBound, AdjustmentSpeedupBound)) / _adjustmentCount);
			}
		}

		public Timestep Now() {
			if (_slave && !_slaveTimestepRecieved) {
				return new Timestep(0);
			}

			var ticksNow = _stopwatch.ElapsedTicks;
			var ticksSpent = ticksNow - _tickEpoch;
			_tickEpoch = ticksNow;

			ticksSpent *= 1000000;
			ticksSpent /= _frequency;

			if (_slave) {
				if (_adjustmentCount > 0) {
					// Only the first _adjustmentCount microseconds are scaled; the rest of a long
					// gap passes at rate 1.
					var elapsedAdjustmentCount = System.Math.Min(ticksSpent, _adjustmentCount);
					ticksSpent = (long)(elapsedAdjustmentCount * _adjustmentFactor) + (ticksSpent - elapsedAdjustmentCount);
					_adjustmentCount -= elapsedAdjustmentCount;
				}
			}

			_epoch += ticksSpent;

			return new Timestep(_epoch);
		}

		public void ServerTimeStamp(Timestep serverTimestep, Timestep initialServerTimeStamp, Timestep initialLocalTimestep) {
			_serverTimestep = serverTimestep;
			_initialServerTimeStamp = initialServerTimeStamp;
			_initialLocalTimestep = initialLocalTimestep;
			_receivedServerTimeStamp = true;
		}

		public void FlushServerTimestamp() {
			if (!_receivedServerTimeStamp) {
				return;
			}

			_receivedServerTimeStamp = false;

			var now = Now();
			var elapsedRemote = now - _initialLocalTimestep;
			var elapsedServer = _serverTimestep - _initialServerTimeStamp;
			var drift = System.Math.Min(elapsedRemote, elapsedServer) / 2;


			ServerTimeStamp(_serverTimestep, drift);
		}
	}
}
