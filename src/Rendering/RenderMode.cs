/*
 * Render mode selector with implicit values, from Normal at zero up to Map at nine.
 */
namespace Dornenor.Rendering {
	public enum RenderMode {
		Normal,
		Shadow,
		Inside,
		Outline,
		Overlay,
		Default,
		Regular,
		Deferred,
		World,
		Map
	}
}
