/*
 * Holds the fixed playback settings for one ambience (frequency, volume, pitch and distance, each
 * paired with a variance) along with the list of tracks registered to it. Only the track list can
 * change after construction.
 */
using System.Collections.Generic;

namespace Dornenor.Sound {
	public sealed class AmbienceDefinition {
		public readonly int Frequency;
		public readonly int FreqVariance;
		public readonly float Volume;
		public readonly float VolumeVariance;
		public readonly float PitchVariance;

		public readonly float Distance;
		public readonly float DistanceVariance;

		public List<SoundDefinition> AmbienceTracks = new List<SoundDefinition>();

		/// <summary>
		/// Only the frequency is required. The defaults give full volume, zero distance and no
		/// variance in volume, frequency, pitch or distance.
		/// </summary>
		public AmbienceDefinition(int frequency, float volume = 1.0f, float volumeVariance = 0.0f, int freqVariance = 0, float pitchVariance = 0.0f, float distance = 0.0f, float distanceVariance = 0.0f) {
			Frequency = frequency;
			Volume = volume;
			VolumeVariance = volumeVariance;
			FreqVariance = freqVariance;
			PitchVariance = pitchVariance;

			Distance = distance;
			DistanceVariance = distanceVariance;
		}

		public void RegisterAmbienceTrack(SoundDefinition soundDefinition) {
			AmbienceTracks.Add(soundDefinition);
		}

	}
}
