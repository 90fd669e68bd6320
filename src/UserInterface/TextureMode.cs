/*
 * Texture placement modes; Normal is an alias of Stretch, so both equal zero.
 */
namespace Dornenor.UserInterface {
	public enum TextureMode {
		Stretch,
		CenteredFit,
		Normal = Stretch
	}
}
