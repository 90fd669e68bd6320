namespace Dornenor.Rendering {
	/// <summary>
	/// The pass an object is drawn in; Normal is the default.
	/// </summary>
	public enum RenderMode {
		Normal,
		Shadow,
		Inside,
		Outline,
		Overlay,
		// Other names callers use for the normal world pass.
		Default = Normal,
		Regular = Normal,
		Deferred = Normal,
		World = Normal,
		Map = Normal
	}
}
