/*
 * Wraps a platform service, exposing availability and overlay state, event pumping and achievement
 * updates with a creative flag.
 */
using System;
using System.Collections.Generic;
using Dornenor.Achievements;

namespace Dornenor.Platform {
	public interface IPlatformManager : IDisposable {
		bool Available { get; }
		bool OverlayActive { get; }
		void PumpEvents();
		void UpdateAchievements(List<Achievement> achievements, bool creative);
	}
}
