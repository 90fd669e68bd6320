/*
 * Cross-fades between the last two value images it was given. Update must be called before
 * reading, and it sets how far the fade has run.
 */
using System;
using Plukit.Base;
using Dornenor.Core;

namespace Dornenor.ValueImage {
	public class ValueImageSampler {
		private ValueImage _currentSource;
		private ValueImage _previousSource;
		private Timestep _transition;
		private float _phase;

		public void Update(ValueImage valueImage, Timestep step) {
			if (_currentSource != valueImage) {
				_previousSource = _currentSource;
				_currentSource = valueImage;
				_transition = step;
			}
			// The phase is the elapsed time divided by the smoothing duration, clamped to 0..1. At
			// half the duration, reads mix both images equally.
			_phase = (float)((step - _transition) / Constants.WeatherSkyColorTransitionSmoothingDuration).Clamp(0.0, 1.0);
		}

		public Vector3F ReadBlxwyc(float x, float y) {
			if (_previousSource == null || _phase >= 1.0f) {
				return _currentSource.ReadBlxwyc(x, y);
			}

			var previousValue = _previousSource.ReadBlxwyc(x, y);
			var currentValue = _currentSource.ReadBlxwyc(x, y);
			var mixed = Vector3F.Lerp(previousValue, currentValue, _phase);
			if (mixed.IsAnyFactorNanOrInfinity()) {
				throw new Exception("Expected out of range result :" + mixed + " x:" + x + " y:" + y + " p:" + previousValue + " c:" + currentValue + " _phase:" + _phase);
			}
			return mixed;
		}
	}
}
