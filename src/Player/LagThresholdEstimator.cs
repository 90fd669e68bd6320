/*
 * Tracks a lag allowance in steps. Provide takes the newest timestep-to-source gap, multiplies it
 * by 1.5, adds 50,000 and caps the result at 2,000,000. Update moves the allowance toward that
 * value by at most +5,000 or -100 per call, and Sample returns now minus the allowance.
 */
using System;
using Plukit.Base;

namespace Dornenor.Player {
	
	public class LagThresholdEstimator {
		private double _decayedDelta;
		private double _current;
		private long _lastSource;

		private double _delta;

		public Timestep Sample(Timestep now) {
			return now - (long)_current;
		}

		public void Provide(Timestep timestep, Timestep source) {
			if (source.Step > _lastSource) {
				_delta = Extensions.Clamp((timestep - source) * 1.5 + 50000, 0, 2000000);
				_lastSource = source.Step;

				_decayedDelta = Math.Max(_decayedDelta, _delta);
			}
		}

		public void Update(Timestep timestep) {
			_decayedDelta += Extensions.Clamp(_delta - _decayedDelta, -100, 5000);
			_current += Extensions.Clamp(_decayedDelta - _current, -100, 5000);

			if (_current < 0d) {
				_current = 0;
			}
		}
	}

}
