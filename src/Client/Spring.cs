using System;

namespace Dornenor.Client {
	/// <summary>
	/// A critically damped spring that pulls a value toward a moving target without overshoot,
	/// e.g. to smooth the camera height over steps. It keeps the value's velocity between calls.
	/// </summary>
	public sealed class Spring {
		/// <summary>
		/// Angular frequency in radians per second; larger follows the target faster. At 12 the
		/// value closes about 95% of a step in 0.4 s.
		/// </summary>
		private const double Frequency = 12.0;

		private double _velocity;

		/// <summary>
		/// Advances value toward target over the given time in seconds. The exact solution of the
		/// critically damped oscillator is used, so any step length stays stable.
		/// </summary>
		public void Process(ref double value, double target, double seconds) {
			if (seconds <= 0) {
				return;
			}

			var omega = Frequency;
			var offset = value - target;
			var exp = Math.Exp(-omega * seconds);
			var temp = (_velocity + omega * offset) * seconds;
			_velocity = (_velocity - omega * temp) * exp;
			value = target + (offset + temp) * exp;
		}
	}
}
