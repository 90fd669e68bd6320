/*
 * Sound file formats: Wave is zero and Ogg is one.
 */
namespace Dornenor.Sound {
	public enum SoundFileType {
		Wave,
		Ogg
	}
}
