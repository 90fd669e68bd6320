/*
 * Lighting generation level with a single member, None, at zero.
 */
namespace Dornenor.Tiles {
	public enum LightingGenerationLevel {
		None
	}
}
