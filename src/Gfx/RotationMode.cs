namespace Dornenor.Gfx {
	/// <summary>
	/// The order of a BVH joint's rotation channels.
	/// </summary>
	public enum RotationMode {
		XYZ,
		ZXY
	}
}
