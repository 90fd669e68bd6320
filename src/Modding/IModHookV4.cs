namespace Dornenor.Modding {
	/// <summary>
	/// The hook version that PatchDatabase looks for: mods implement this one, and through it the
	/// tile, entity, game context and client context hooks of the earlier versions.
	/// </summary>
	public interface IModHookV4 : IModHookV3 {
	}
}
