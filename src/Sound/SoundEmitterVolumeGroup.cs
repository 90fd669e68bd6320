/*
 * Explicitly numbered volume groups for sound emitters: sounds, ambience and music.
 */
namespace Dornenor.Sound {
	public enum SoundEmitterVolumeGroup {
		Sounds = 0,
		Ambience = 1,
		Music = 2
	}
}
